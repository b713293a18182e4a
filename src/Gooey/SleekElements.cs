/*
 * Custom UI elements for the panel. Most derive from SleekElement, which hosts a child collection
 * and leaves each subclass to measure and arrange those children itself. Images and image buttons
 * size themselves from their bitmap's pixel dimensions. The text and image buttons raise Click
 * only when a left press and a left release both happen over them. The status panel, progress bar
 * and rule are simple drawn parts with fixed styling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Dawn.Gooey {
  /// <summary>
  /// A right-aligned row in the top corner holding minimise and then close. Both act on the window
  /// passed in.
  /// </summary>
  public class SleekCaptionBar : StackPanel {

    private readonly Window _window;

    private readonly SleekImageButton _minimizeButton;
    private readonly SleekImageButton _closeButton;

    /// <summary>
    /// When this is false, the close button skips the hover image and does not raise Click.
    /// </summary>
    public bool IsCloseButtonEnabled {
      set { _closeButton.Enabled = value; }
    }

    public SleekCaptionBar(Window window) {
      _window = window;

      Orientation = Orientation.Horizontal;
      HorizontalAlignment = HorizontalAlignment.Right;
      VerticalAlignment = VerticalAlignment.Top;
      Margin = new Thickness(0, 16, 16, 0);

      _minimizeButton = new SleekImageButton("caption-bar-minimize") {
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 5, 0)
      };
      _minimizeButton.Click += OnMinimize;
      Children.Add(_minimizeButton);

      _closeButton = new SleekImageButton("caption-bar-close") {
        VerticalAlignment = VerticalAlignment.Bottom
      };
      _closeButton.Click += OnClose;
      Children.Add(_closeButton);
    }

    private void OnMinimize(object sender, EventArgs e) {
      _window.WindowState = WindowState.Minimized;
    }

    private void OnClose(object sender, EventArgs e) {
      _window.Close();
    }
  }

  /// <summary>
  /// The UIElementCollection takes this element as visual parent and null as logical parent. The
  /// two overrides below expose its members as visual children. FrameworkElement does not lay them
  /// out itself, so each subclass measures and arranges them.
  /// </summary>
  public class SleekElement : FrameworkElement {
    protected readonly UIElementCollection Children;

    public SleekElement() {
      SnapsToDevicePixels = true;
      Children = new UIElementCollection(this, null);
    }

    protected override int VisualChildrenCount => Children.Count;

    protected override Visual GetVisualChild(int index) => Children[index];
  }

  /// <summary>
  /// Reports the bitmap's pixel size in both measure and arrange, whatever space is offered.
  /// </summary>
  public class SleekImage : SleekElement {
    public Size Size { get; }
    public Image Image { get; }

    public SleekImage(string asset) : this(Assets.AssetUri(asset)) {
    }

    public SleekImage(Uri uri) {
      var renderedImage = new BitmapImage(uri);
      Size = new Size(renderedImage.PixelWidth, renderedImage.PixelHeight);
      Image = new Image {
        Source = renderedImage
      };
      Children.Add(Image);
    }

    protected override Size MeasureOverride(Size availableSize) {
      return Size;
    }

    protected override Size ArrangeOverride(Size finalSize) {
      Image.Arrange(new Rect(Size));
      return Size;
    }
  }

  /// <summary>
  /// Loads assetBase plus "-default.png" and assetBase plus "-on.png". The second is shown while
  /// the pointer is over the button.
  /// </summary>
  public class SleekImageButton : SleekElement {
    private readonly Size _size;
    private readonly Image _image;
    private readonly BitmapImage _defaultImage;
    private readonly BitmapImage _hoverImage;

    public bool Enabled { get; set; }

    // A click is a left press and release, both over the button.
    private bool _pressed;

    public event EventHandler Click;

    public SleekImageButton(string assetBase) {
      Enabled = true;
      _defaultImage = new BitmapImage(Assets.AssetUri(assetBase + "-default.png"));
      _hoverImage = new BitmapImage(Assets.AssetUri(assetBase + "-on.png"));
      // The size comes from the default image, and the hover image is drawn into the same
      // rectangle.
      _size = new Size(_defaultImage.PixelWidth, _defaultImage.PixelHeight);
      _image = new Image {
        Source = _defaultImage
      };
      Children.Add(_image);
    }

    protected override void OnMouseEnter(MouseEventArgs e) {
      base.OnMouseEnter(e);
      if (Enabled) {
        _image.Source = _hoverImage;
      }
    }

    protected override void OnMouseLeave(MouseEventArgs e) {
      base.OnMouseLeave(e);
      _pressed = false;
      if (Enabled) {
        _image.Source = _defaultImage;
      }
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e) {
      base.OnPreviewMouseDown(e);
      // A press with any other button clears the flag, so only a left press can lead to a click.
      _pressed = e.ChangedButton == MouseButton.Left;
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e) {
      // The flag is also cleared on leave. So pressing, dragging off, returning and releasing does
      // not click, and the flag is reset after every release.
      if (Enabled && _pressed && e.ChangedButton == MouseButton.Left) {
        OnClick();
      }
      _pressed = false;
    }

    protected override Size MeasureOverride(Size availableSize) {
      return _size;
    }

    protected override Size ArrangeOverride(Size finalSize) {
      _image.Arrange(new Rect(_size));
      return _size;
    }

    protected virtual void OnClick() {
      Click?.Invoke(this, EventArgs.Empty);
    }
  }

  /// <summary>
  /// A bordered text button with padding of 24 by 10. When filled it has a white background and
  /// black text; otherwise it has a transparent background and white text.
  /// </summary>
  public class SleekTextButton : SleekElement {
    private readonly Border _border;
    private readonly TextBlock _text;
    private Size _lockedSize;

    public string Text {
      set {
        _text.Text = value;
        InvalidateMeasure();
      }
    }

    public bool IsFilled {
      set {
        _border.Background = value ? Brushes.White : Brushes.Transparent;
        _text.Foreground = value ? Brushes.Black : Brushes.White;
      }
    }

    // Keeps the size last measured, so changing text (e.g. a countdown) doesn't resize the button.
    public bool LockMeasurement { get; set; }

    // A click is a left press and release, both over the button.
    private bool _pressed;

    public event EventHandler Click;

    public SleekTextButton() {
      Margin = new Thickness(0, 12, 12, 0);
      Cursor = Cursors.Hand;
      _text = new TextBlock {
        Style = Assets.ButtonTextStyle(),
        HorizontalAlignment = HorizontalAlignment.Center
      };
      _border = new Border {
        BorderBrush = Brushes.White,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(24, 10, 24, 10),
        Child = _text
      };
      Children.Add(_border);
      // Buttons start filled.
      IsFilled = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e) {
      base.OnMouseLeave(e);
      _pressed = false;
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e) {
      base.OnPreviewMouseDown(e);
      _pressed = e.ChangedButton == MouseButton.Left;
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e) {
      base.OnPreviewMouseUp(e);
      if (_pressed && e.ChangedButton == MouseButton.Left) {
        Click?.Invoke(this, EventArgs.Empty);
      }
      _pressed = false;
    }

    protected override Size MeasureOverride(Size availableSize) {
      _border.Measure(availableSize);
      // While locked, the border is still measured but the size from the last unlocked pass is
      // returned. If it is locked before any measure pass, that size is zero.
      if (!LockMeasurement) {
        _lockedSize = _border.DesiredSize;
      }
      return _lockedSize;
    }

    protected override Size ArrangeOverride(Size finalSize) {
      // The border is stretched to whatever size the parent grants.
      _border.Arrange(new Rect(finalSize));
      return finalSize;
    }
  }

  /// <summary>
  /// A horizontal row with an optional spinner and a status line, starting 64 units from the left.
  /// The spinner starts collapsed, so it takes no space and the text sits at the start of the row.
  /// </summary>
  public class SleekStatusPanel : StackPanel {
    private readonly Ellipse _spinner;
    private readonly TextBlock _text;

    public bool IsSpinnerVisible {
      set { _spinner.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    }

    public string StatusText {
      set { _text.Text = value; }
    }

    public SleekStatusPanel() {
      Orientation = Orientation.Horizontal;
      VerticalAlignment = VerticalAlignment.Center;
      Margin = new Thickness(64, 0, 0, 0);

      // The dash array is in units of stroke thickness, so the dash is 24 units long and the gap
      // 200 units. The stroke circle's circumference is about 44 units (diameter 14), so one arc
      // of roughly half the ring is visible.
      _spinner = new Ellipse {
        Width = 16,
        Height = 16,
        Stroke = Brushes.White,
        StrokeThickness = 2,
        StrokeDashArray = new DoubleCollection { 12, 100 },
        RenderTransformOrigin = new Point(0.5, 0.5),
        RenderTransform = new RotateTransform(),
        Margin = new Thickness(0, 0, 12, 0),
        Visibility = Visibility.Collapsed
      };
      // Turns the arc a full circle each second around the ellipse centre, forever, even while it
      // is collapsed.
      _spinner.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
        new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
      Children.Add(_spinner);

      _text = new TextBlock {
        Style = Assets.ProgressStatusTextStyle(),
        Margin = new Thickness(0),
        VerticalAlignment = VerticalAlignment.Center
      };
      Children.Add(_text);
    }
  }

  /// <summary>
  /// A 4-unit-high bar. A Black8 track fills the full width, and a white bar on top covers the
  /// progress fraction.
  /// </summary>
  public class SleekProgressBar : SleekElement {
    private const double BarHeight = 4;

    private readonly Rectangle _track = new Rectangle { Fill = new SolidColorBrush(Colours.Black8) };
    private readonly Rectangle _bar = new Rectangle { Fill = Brushes.White };
    private double _value;
    private bool _indeterminate;

    public double ProgressValue {
      set {
        // Values are clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
        _value = Math.Max(0, Math.Min(1, value));
        InvalidateArrange();
      }
    }

    public SleekProgressBar() {
      ClipToBounds = true;
      Margin = new Thickness(0, 12, 0, 0);
      Children.Add(_track);
      Children.Add(_bar);
    }

    // A quarter-width bar sweeps across the track until the end.
    public void SetIndeterminate() {
      // Once set, indeterminate mode stays on for the element's lifetime. The animation starts in
      // ArrangeOverride, once the width is known.
      _indeterminate = true;
      _bar.RenderTransform = new TranslateTransform();
      InvalidateArrange();
    }

    protected override Size MeasureOverride(Size availableSize) {
      // Measure may not return infinity, so unbounded width reports 0 and takes whatever width
      // arrange gives.
      return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width, BarHeight);
    }

    protected override Size ArrangeOverride(Size finalSize) {
      _track.Arrange(new Rect(finalSize));
      // For a width of 400, a value of 0.6 gives a 240-wide bar. Indeterminate mode gives 100.
      var width = finalSize.Width * (_indeterminate ? 0.25 : _value);
      _bar.Arrange(new Rect(0, 0, width, finalSize.Height));
      if (_indeterminate) {
        // Each arrange pass restarts the sweep from -width to the full width over 1.5 seconds, for
        // example -100 to 400. The bar enters from fully hidden on the left, and ClipToBounds
        // hides the overflow.
        _bar.RenderTransform.BeginAnimation(TranslateTransform.XProperty,
          new DoubleAnimation(-width, finalSize.Width, TimeSpan.FromSeconds(1.5)) { RepeatBehavior = RepeatBehavior.Forever });
      }
      return finalSize;
    }
  }

  /// <summary>
  /// A 1-unit-high horizontal line in Black8.
  /// </summary>
  public class SleekRule : Border {
    public SleekRule() {
      Height = 1;
      Background = new SolidColorBrush(Colours.Black8);
    }
  }
}
