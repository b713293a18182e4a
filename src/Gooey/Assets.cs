/*
 * Central factory for the UI's resource URIs and WPF styles, plus a resource extractor and a
 * text-metric helper. Every style method builds a new Style on each call, setting the font family
 * from Daybreak.Gooey.Assets along with size and colour. Block text also gets a fixed 24-unit line
 * height so 16-point lines stack evenly. GetLeading supplies the vertical offset that DawnComboBox
 * uses to centre its label.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;
using Brushes = System.Windows.Media.Brushes;
using Daybreak.Core;

namespace Dawn.Gooey
{
    public static class Assets
    {
        /// <summary>
        /// Builds an application pack URI under the Assets resource folder, so "globe.png" resolves
        /// to the Assets/globe.png resource.
        /// </summary>
        public static Uri AssetUri(string filename) => new Uri("pack://application:,,,/Assets/" + filename);

        /// <summary>
        /// Copies the embedded resource named "Dawn.Assets." plus assetName into destinationDir
        /// under the same file name.
        /// </summary>
        public static void ExtractAsset(string destinationDir, string assetName)
        {
            Lumberjack.Log(Lumberjack.Severity.Debug,$"Extracting asset '{assetName}'.");
            var assetFile = Path.Combine(destinationDir, assetName);

            // The file is created, overwriting any existing one, before the resource is looked up,
            // so a missing resource leaves an empty file behind.
            using (Stream output = new FileStream(assetFile, FileMode.Create))
            using (var embeddedAsset = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dawn.Assets." + assetName))
            {
                if (embeddedAsset != null)
                    embeddedAsset.CopyTo(output);
            }
        }

        /// <summary>
        /// Extracts every embedded Dawn.Assets font (.ttf/.otf) into destinationDir.
        /// </summary>
        public static void ExtractFonts(string destinationDir)
        {
            foreach (var name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (name.StartsWith("Dawn.Assets.") && (name.EndsWith(".ttf") || name.EndsWith(".otf")))
                    ExtractAsset(destinationDir, name.Substring("Dawn.Assets.".Length));
            }
        }

        /// <summary>
        /// Title text: white, wrapping, 30 points, with the same 12-unit bottom margin as body
        /// text.
        /// </summary>
        public static Style TitleTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 30.0));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 0, 0, 12)));
            return style;
        }

        /// <summary>
        /// Paragraph counterpart of TitleTextStyle for flow documents; its setters target
        /// TextElement and Block properties because a Paragraph is not a TextBlock.
        /// </summary>
        public static Style TitleParagraphStyle()
        {
            var style = new Style(typeof(Paragraph));
            style.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextElement.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 30.0));
            style.Setters.Add(new Setter(Block.TextAlignmentProperty, TextAlignment.Left));
            style.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0, 0, 0, 12)));
            return style;
        }

        /// <summary>
        /// Body text for TextBlocks; BlockLineHeight makes every line exactly 24 units regardless
        /// of font metrics, matching ParagraphStyle.
        /// </summary>
        public static Style RegularTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Colours.Black4)));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 16.0));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 0, 0, 12)));
            style.Setters.Add(new Setter(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight));
            style.Setters.Add(new Setter(TextBlock.LineHeightProperty, 24.0));
            return style;
        }

        /// <summary>
        /// Label of the closed combo box at 14 points, with no margin because DawnComboBox
        /// positions it itself.
        /// </summary>
        public static Style ComboBoxTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14.0));
            return style;
        }

        /// <summary>
        /// Drop-down rows at 12 points, smaller than the closed label.
        /// </summary>
        public static Style ComboBoxItemTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
            return style;
        }

        /// <summary>
        /// 14-point status text with an 8-unit top margin instead of a bottom one.
        /// </summary>
        public static Style ProgressStatusTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14.0));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 8, 0, 0)));
            return style;
        }

        /// <summary>
        /// The only style here with black text and the semibold family.
        /// </summary>
        public static Style ButtonTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Black));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansSemiBoldFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14.0));
            return style;
        }

        /// <summary>
        /// Applied by BodyTextBlock to every line's paragraph: 16-point Black4 text with 24-unit
        /// lines and a 12-unit gap after each paragraph.
        /// </summary>
        public static Style ParagraphStyle()
        {
            var style = new Style(typeof(Paragraph));
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 16.0));
            style.Setters.Add(new Setter(TextElement.FontFamilyProperty, Daybreak.Gooey.Assets.OculusSansFontFamily));
            style.Setters.Add(new Setter(TextElement.ForegroundProperty, new SolidColorBrush(Colours.Black4)));
            style.Setters.Add(new Setter(Block.TextAlignmentProperty, TextAlignment.Left));
            style.Setters.Add(new Setter(Block.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight));
            style.Setters.Add(new Setter(Block.LineHeightProperty, 24.0));
            style.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0, 0, 0, 12)));
            return style;
        }

        /// <summary>
        /// Extension method: leading is the baseline offset for the current text minus the cap
        /// height scaled by FontSize, using the family's first typeface. For example, a baseline of
        /// 13 and CapsHeight 0.7 at 14 points gives 13 − 9.8 = 3.2. First throws if the family has
        /// no typefaces.
        /// </summary>
        public static double GetLeading(this TextBlock tb)
        {
            var typeFace = tb.FontFamily.GetTypefaces().First();
            var formattedText = new FormattedText(tb.Text, System.Globalization.CultureInfo.CurrentCulture, FrameworkElement.GetFlowDirection(tb), typeFace, tb.FontSize, tb.Foreground);
            return formattedText.Baseline - typeFace.CapsHeight * tb.FontSize;
        }
    }
}
