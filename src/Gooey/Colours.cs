/*
 * Turns six-digit RGB hex numbers into opaque WPF colours for the shared palette. The Black scale
 * runs from white at Black0 to near-black at Black10.
 */
using System.Windows.Media;

namespace Dawn.Gooey {
  public static class Colours {
    /// <summary>
    /// Splits the number into its three bytes, so 0x1574d4 gives red 0x15, green 0x74 and blue
    /// 0xd4. Any bits above the low 24 are ignored.
    /// </summary>
    private static Color ToColour(this int hex) {
      return Color.FromRgb((byte) ((hex & 0xff0000) >> 16), (byte) ((hex & 0x00ff00) >> 8), (byte) (hex & 0x0000ff));
    }

    public static Color
      Blue1   = 0x1574d4.ToColour(),
      Blue2   = 0x148aff.ToColour(),
      Green1  = 0x78cc0b.ToColour(),
      Red1    = 0xd74e4e.ToColour(),
      Orange1 = 0xd87501.ToColour(),
      Yellow1 = 0xefca00.ToColour(),
      Black0  = 0xffffff.ToColour(),
      Black1  = 0xf0f0f0.ToColour(),
      Black2  = 0xd2d2d2.ToColour(),
      Black4  = 0xa4a5a6.ToColour(),
      Black6  = 0x777879.ToColour(),
      Black8  = 0x494b4d.ToColour(),
      Black10 = 0x1c1e20.ToColour(),

      Black3 = 0xbababa.ToColour(),
      Black5 = 0x8d8e8f.ToColour(),
      Black7 = 0x606162.ToColour(),
      Black9 = 0x323436.ToColour();
  }
}
