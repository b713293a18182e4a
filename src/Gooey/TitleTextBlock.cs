/*
 * A TextBlock that takes the white, wrapping, 30-point title style from Assets when created,
 * optionally with initial text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Daybreak.Core;
using Daybreak.Gooey;

namespace Dawn.Gooey
{
    public class TitleTextBlock : TextBlock
    {

        public TitleTextBlock(string text)
        {
            Text = text;
            Style = Assets.TitleTextStyle();
        }

        public TitleTextBlock()
        {
            Style = Assets.TitleTextStyle();
        }

    }

}
