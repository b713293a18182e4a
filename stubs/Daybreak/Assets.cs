/*
 * Stand-in for the Daybreak library's Gooey assets, which can't be had here: the Oculus Sans
 * fonts are replaced by a system font family.
 */
using System.Windows.Media;

namespace Daybreak.Gooey
{
    public static class Assets
    {
        public static FontFamily OculusSansFontFamily { get; } = new FontFamily("Segoe UI");

        public static FontFamily OculusSansSemiBoldFontFamily { get; } = new FontFamily("Segoe UI Semibold");
    }
}
