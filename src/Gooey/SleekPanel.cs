/*
 * The root layout for the window, stacked by ZIndex. The background underlay is at 0 and shows an
 * image, a looping video or plain black. The content grid is at 10, with a star row for the
 * content view and a 64-unit status row. The caption bar and a 1-unit window border sit at 9001,
 * above everything. Its properties forward to the content view, status panel and caption bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MediaElement = System.Windows.Controls.MediaElement;

namespace Dawn.Gooey {

  public class SleekPanel : Grid {

    private readonly Grid _underlayGrid;
    private readonly Grid _contentGrid;
    private readonly SleekContentView _contentView;
    private readonly SleekStatusPanel _statusPanel;
    private readonly SleekCaptionBar _captionBar;

    private MediaElement _mediaElement;

    public ContentPanel Content {
      get { return _contentView.Content; }
      // The outgoing panel, if any, is passed to Analytics.LogWaterfallStep before it is replaced.
      // Setting the first panel logs nothing.
      set {
        if (_contentView.Content != null) {
          Analytics.LogWaterfallStep(_contentView.Content);
        }
        _contentView.Content = value;
      }
    }

    public bool IsCloseButtonEnabled {
      set { _captionBar.IsCloseButtonEnabled = value; }
    }

    public bool IsSpinnerVisible {
      set { _statusPanel.IsSpinnerVisible = value; }
    }

    public string StatusText {
      set { _statusPanel.StatusText = value; }
    }

    public void SetBlankUnderlay() {
      Background = Brushes.Black;
      // Replaces any image or video brush on the underlay with black.
      _underlayGrid.Background = Brushes.Black;
    }

    public void CloseTeaserVideo() {
      if (_mediaElement != null) {
        // Clearing Source stops playback. The element itself is kept.
        _mediaElement.Source = null;
      }
    }

    /// <summary>
    /// The video is drawn through a VisualBrush, scaled to fill the underlay and cropped as needed.
    /// MediaEnded rewinds to zero so the video repeats.
    /// </summary>
    public void SetTeaserVideo(Uri videoUri) {
      _mediaElement = new MediaElement();
      _mediaElement.MediaEnded += (s, a) => _mediaElement.Position = TimeSpan.Zero;
      _mediaElement.Source = videoUri;
      var brush = new VisualBrush(_mediaElement) {
        Stretch = Stretch.UniformToFill,
      };
      _underlayGrid.Background = brush;
    }

    public SleekPanel(Window window) {
      Background = Brushes.Black;

      _captionBar = new SleekCaptionBar(window);
      // The high ZIndex keeps the caption buttons above the content grid at 10, so they stay
      // clickable.
      SetZIndex(_captionBar, 9001);
      Children.Add(_captionBar);

      // window border and underlay
      var windowBorder = new Rectangle {
        Stroke = new SolidColorBrush(Colours.Black9),
        StrokeThickness = 1,
        Fill = Brushes.Transparent,
        IsHitTestVisible = false,
      };
      // Drawn over everything, but with hit testing off, so clicks pass through to what lies
      // beneath.
      SetZIndex(windowBorder, 9001);
      Children.Add(windowBorder);

      _underlayGrid = new Grid();
      _underlayGrid.Background = new ImageBrush(
        new BitmapImage(Assets.AssetUri("rift-background.jpg")));
      SetZIndex(_underlayGrid, 0);
      Children.Add(_underlayGrid);

      _contentGrid = new Grid();
      SetZIndex(_contentGrid, 10);
      // Row 0 takes all the height left over after the fixed 64-unit status row added below.
      _contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

      // content view
      _contentView = new SleekContentView {
        Margin = new Thickness(64, 0, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Width = 384
      };

      // The content view is a 384-wide column, 64 units from the left and centred vertically.
      Grid.SetRow(_contentView, 0);
      _contentGrid.Children.Add(_contentView);

      _contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
      // status panel
      _statusPanel = new SleekStatusPanel();
      Grid.SetRow(_statusPanel, 1);
      _contentGrid.Children.Add(_statusPanel);

      Children.Add(_contentGrid);
    }
  }
}
