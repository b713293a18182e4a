using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dawn.Gooey {
  public class SleekCaptionBar : StackPanel {

    private readonly Window _window;

    private readonly SleekImageButton _minimizeButton;
    private readonly SleekImageButton _closeButton;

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

  public class SleekElement : FrameworkElement {
    protected readonly UIElementCollection Children;

    public SleekElement() {
      SnapsToDevicePixels = true;
      Children = new UIElementCollection(this, null);
    }

    protected override int VisualChildrenCount => Children.Count;

    protected override Visual GetVisualChild(int index) => Children[index];
  }

  public class SleekImage : SleekElement {
    public Size Size { get; }
    public Image Image { get; }

    public SleekImage(string asset) {
      var renderedImage = new System.Windows.Media.Imaging.BitmapImage(Assets.AssetUri(asset));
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

  public class SleekImageButton : SleekElement {
    private readonly Size _size;
    private readonly Image _image;
    private readonly System.Windows.Media.Imaging.BitmapImage _defaultImage;
    private readonly System.Windows.Media.Imaging.BitmapImage _hoverImage;

    public bool Enabled { get; set; }

    public event EventHandler Click;

    public SleekImageButton(string assetBase) {
      Enabled = true;
      _defaultImage = new System.Windows.Media.Imaging.BitmapImage(Assets.AssetUri(assetBase + "-default.png"));
      _hoverImage = new System.Windows.Media.Imaging.BitmapImage(Assets.AssetUri(assetBase + "-on.png"));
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
      if (Enabled) {
        _image.Source = _defaultImage;
      }
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e) {
      if (Enabled) {
        OnClick();
      }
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
}
