/*
 * Renders multi-line body text as a flow document with one styled paragraph per newline-separated
 * line. Plain text goes through the Text setter, which honours any brush set earlier through
 * Foreground. The links constructor instead sends each line through LinkifyString, which turns
 * markers like [label](0) into hyperlinks to the matching entry of the links array.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Daybreak.Core;
using Dawn.Win32;

namespace Dawn.Gooey
{
    public class BodyTextBlock : FlowDocumentScrollViewer
    {
        /// <summary>
        /// Matches a bracketed label containing no brackets, followed by a parenthesised decimal
        /// index, and captures both by name.
        /// </summary>
        private static readonly Regex Linkifier = new Regex(@"\[(?<urlText>[^][]+)\]\((?<urlIndex>\d+)\)", RegexOptions.Compiled);

        private Brush _foregroundOverride;

        /// <summary>
        /// Write-only and hides the inherited Foreground. It recolours every existing block and is
        /// remembered, so later Text assignments use the same brush.
        /// </summary>
        public new Brush Foreground
        {
            set
            {
                _foregroundOverride = value;
                if (Document == null) return;
                foreach (var block in Document.Blocks)
                {
                    block.Foreground = value;
                }
            }
        }

        public string Text
        {
            set
            {
                var document = new FlowDocument { PagePadding = new Thickness(0) };
                // Splitting only on '\n' means an empty string still yields one empty paragraph; a
                // null value throws.
                foreach (var block in value.Split('\n'))
                {
                    var paragraph = new Paragraph(new Run(block)) { Style = Assets.ParagraphStyle() };
                    if (_foregroundOverride != null) paragraph.Foreground = _foregroundOverride;
                    document.Blocks.Add(paragraph);
                }

                Document = document;
            }
        }

        private void CommonConstructor()
        {
            IsSelectionEnabled = false;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            Margin = new Thickness(0, 0, 0, 12);
        }

        public BodyTextBlock()
        {
            CommonConstructor();
        }

        public BodyTextBlock(string text)
        {
            CommonConstructor();
            Text = text;
        }

        public BodyTextBlock(string text, params Uri[] links)
        {
            CommonConstructor();
            var document = new FlowDocument { PagePadding = new Thickness(0) };
            foreach (var block in text.Split('\n'))
            {
                var paragraph = LinkifyString(block, links);
                paragraph.Style = Assets.ParagraphStyle();
                document.Blocks.Add(paragraph);
            }

            Document = document;
        }

        /// <summary>
        /// Example: "See [terms](0) now" with one link yields Run "See ", then a hyperlink "terms"
        /// to links[0], then Run " now". Any failure, such as an index past the end of links, is
        /// logged and the whole line becomes one plain run.
        /// </summary>
        private static Paragraph LinkifyString(string str, params Uri[] links)
        {
            Paragraph paragraph;
            try
            {
                paragraph = new Paragraph();
                var lastIndex = 0;
                var matches = Linkifier.Matches(str);
                foreach (Match match in matches)
                {
                    paragraph.Inlines.Add(new Run(str.Substring(lastIndex, match.Index - lastIndex)));

                    var text = match.Groups["urlText"].Value;
                    var link = links[int.Parse(match.Groups["urlIndex"].Value)];
                    var hyperlink = new Hyperlink(new Run(text))
                    {
                        NavigateUri = link,
                        Foreground = Brushes.White,
                        TextDecorations = null
                    };
                    // Clicking the link passes its absolute URI to
                    // Shlobj.ShellExecuteDeprivileged.
                    hyperlink.RequestNavigate += (s, a) => { Shlobj.ShellExecuteDeprivileged(a.Uri.AbsoluteUri, "", "", ""); };
                    paragraph.Inlines.Add(hyperlink);

                    // lastIndex moves past each marker, so the next plain run starts right after
                    // it.
                    lastIndex = match.Index + match.Length;
                }

                // Adds the text after the last marker; this is an empty run when the line ends
                // with a marker.
                paragraph.Inlines.Add(new Run(str.Substring(lastIndex)));
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception linkifying string!\\n{e}");
                paragraph = new Paragraph(new Run(str));
            }

            return paragraph;
        }
    }
}
