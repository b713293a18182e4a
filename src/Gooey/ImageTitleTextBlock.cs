/*
 * Shows a title as a one-paragraph flow document whose line starts with an image followed by the
 * text, using the same 30-point title look as text-only titles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System;
using Daybreak.Core;
using Daybreak.Gooey;

namespace Dawn.Gooey
{
    public class ImageTitleTextBlock : FlowDocumentScrollViewer
    {

        private void CommonConstructor()
        {
            IsSelectionEnabled = false;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            Margin = new Thickness(0, 0, 0, 12);
        }

        public ImageTitleTextBlock(Uri imageUri, string text)
        {
            CommonConstructor();
            var paragraph = new Paragraph { Style = Assets.TitleParagraphStyle() };
            var image = new SleekImage(imageUri) { Margin = new Thickness(0, 0, 10, 0) };
            // Centring the inline image on the baseline lines it up vertically with the text, and
            // its 10-unit right margin keeps it off the words.
            paragraph.Inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
            paragraph.Inlines.Add(text);

            // Zero page padding keeps the title flush with the control's edges instead of inset by
            // the flow document's default padding.
            var document = new FlowDocument { PagePadding = new Thickness(0) };
            document.Blocks.Add(paragraph);
            Document = document;
        }

    }

}
