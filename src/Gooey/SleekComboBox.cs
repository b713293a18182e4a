/*
 * A drop-down picker that shows an icon, the selected string from Source and a down-pointing
 * chevron in one row. Releasing the mouse over it builds a new popup list each time. Hovering a
 * list row moves the highlight, and clicking a row closes the popup and sets SelectedIndex.
 * Setting SelectedIndex updates the shown text, remeasures and raises SelectionChanged. Source
 * must be filled before SelectedIndex is set or the list is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dawn.Gooey {
  public class SleekComboBox : SleekElement {

    /// <summary>
    /// One row of the popup list. It pads its text and shows a Black8 background while highlighted.
    /// </summary>
    private class SleekComboBoxItem : SleekElement {

      public event EventHandler Click;

      public int Index { get; set; }

      public string Text {
        set {
          _textBlock.Text = value;
          InvalidateMeasure();
        }
      }

      public bool IsSelected {
        set {
          _textBlock.Background = value ? new SolidColorBrush(Colours.Black8) : Brushes.Transparent;
        }
      }

      private readonly TextBlock _textBlock;

      public SleekComboBoxItem() {
        _textBlock = new TextBlock {
          Padding = new Thickness(10, 5, 40, 5),
          Style = Assets.ComboBoxItemTextStyle(),
        };
        Children.Add(_textBlock);
      }

      /// <summary>
      /// Any mouse button's release over the row counts as a click. It is marked handled so
      /// ordinary MouseUp handlers further along the route do not also act on it.
      /// </summary>
      protected override void OnPreviewMouseUp(MouseButtonEventArgs e) {
        base.OnPreviewMouseUp(e);
        OnClick();
        e.Handled = true;
      }

      /// <summary>
      /// Rounds the desired size up to whole units, so a text width of 83.4 becomes 84.
      /// </summary>
      protected override Size MeasureOverride(Size availableSize) {
        _textBlock.Measure(availableSize);
        return new Size(Math.Ceiling(_textBlock.DesiredSize.Width), Math.Ceiling(_textBlock.DesiredSize.Height));
      }

      protected override Size ArrangeOverride(Size finalSize) {
        _textBlock.Arrange(new Rect(finalSize));
        return finalSize;
      }

      void OnClick() {
        Click?.Invoke(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Hosts the popup rows and keeps track of the single highlighted one.
    /// </summary>
    private class SelectableItemsControl : ItemsControl {
      SleekComboBoxItem _selectedItem;

      /// <summary>
      /// Clears the previous highlight first, so at most one row is highlighted at a time. The item
      /// must not be null.
      /// </summary>
      private void SelectItem(SleekComboBoxItem item) {
        if (_selectedItem != null) {
          _selectedItem.IsSelected = false;
        }

        _selectedItem = item;
        _selectedItem.IsSelected = true;
      }

      public SelectableItemsControl(IEnumerable<string> items, int selectedIndex, Action<int> selectionFunc) {
        Focusable = false;
        // LINQ Select is deferred, so the rows are created when the control enumerates
        // ItemsSource, not in this constructor.
        ItemsSource = items.Select((text, index) => {
          var item = new SleekComboBoxItem {
            Text = text,
            Index = index
          };
          // The current selection starts highlighted without calling selectionFunc.
          if (index == selectedIndex) {
            SelectItem(item);
          }

          // Hover only moves the highlight. The chosen index changes only through the Click
          // handler below.
          item.MouseEnter += (o, a) => SelectItem(item);
          item.Click += (o, a) => selectionFunc.Invoke(item.Index);
          return item;
        });
      }
    }

    public List<string> Source;

    private const double HorizontalPadding = 9d;

    private readonly SleekImage _decoration;
    private readonly TextBlock _text;
    private readonly Polygon _chevron;

    /// <summary>
    /// -1 means nothing has been chosen yet. The setter reads Source[value], so any value it is
    /// given must be a valid index into Source.
    /// </summary>
    private int _selectedIndex = -1;
    public int SelectedIndex {
      get { return _selectedIndex; }
      set {
        // The text and layout are updated before the event is raised, so handlers see the new text
        // and index.
        _selectedIndex = value;
        _text.Text = Source[_selectedIndex];
        InvalidateMeasure();
        OnSelectionChanged();
      }
    }

    public event EventHandler SelectionChanged;

    Brush ForegroundColour { get { return Brushes.White; } }
    Brush HoverColour { get { return new SolidColorBrush(Colours.Black2); } }

    public SleekComboBox() {
      _decoration = new SleekImage("globe.png");
      Children.Add(_decoration);

      var foreground = ForegroundColour;
      _text = new TextBlock {
        Style = Assets.ComboBoxTextStyle(),
        Foreground = foreground,
      };
      Children.Add(_text);

      // The triangle points at (0,0), (10,0) and (5,5) form a 10 by 5 arrow pointing down, because
      // y grows downwards.
      _chevron = new Polygon {
        Fill = foreground,
        Points = new PointCollection {
          new Point(0, 0),
          new Point(10, 0),
          new Point(5, 5),
        },
      };
      Children.Add(_chevron);
    }

    protected override void OnMouseEnter(MouseEventArgs e) {
      base.OnMouseEnter(e);
      _text.Foreground = HoverColour;
      _chevron.Fill = HoverColour;
    }

    protected override void OnMouseLeave(MouseEventArgs e) {
      base.OnMouseLeave(e);
      _text.Foreground = ForegroundColour;
      _chevron.Fill = ForegroundColour;
    }

    /// <summary>
    /// The popup opens below _text. With StaysOpen false, a click outside it closes the popup.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e) {
      var popup = new Popup {
        AllowsTransparency = true,
        PopupAnimation = PopupAnimation.Slide,
        PlacementTarget = _text,
        StaysOpen = false,
      };
      // The popup is closed before the index is set, so SelectionChanged handlers run with the
      // popup already shut.
      var list = new SelectableItemsControl(Source, SelectedIndex, (idx) => {
        popup.IsOpen = false;
        SelectedIndex = idx;
      }) {
        Background = Brushes.Black,
        BorderBrush = new SolidColorBrush(Colours.Black8),
        BorderThickness = new Thickness(1),
      };
      // Gives the list keyboard focus once it has loaded.
      list.Loaded += (s, a) => { Keyboard.Focus(list); };

      var scroll = new ScrollViewer {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = list,
      };
      popup.Child = scroll;
      // The popup is removed from Children when it closes, so repeated openings do not pile up old
      // popups.
      popup.Closed += (s, a) => Children.Remove(popup);
      Children.Add(popup);
      popup.IsOpen = true;
    }

    protected override Size MeasureOverride(Size availableSize) {
      _decoration.Measure(availableSize);
      _text.Measure(availableSize);
      _chevron.Measure(availableSize);
      // The width is icon, gap, text, gap and chevron. For example, 16 + 9 + 80 + 9 + 10 gives
      // 124. The height is the tallest of the three parts.
      double width = _decoration.DesiredSize.Width + HorizontalPadding + _text.DesiredSize.Width + HorizontalPadding +
                     _chevron.DesiredSize.Width;
      double height = Math.Max(Math.Max(_decoration.DesiredSize.Height, _text.DesiredSize.Height),
          _chevron.DesiredSize.Height);
      return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize) {
      var decorationOrigin = new Point(0, Math.Round((finalSize.Height - _decoration.DesiredSize.Height) / 2d));
      _decoration.Arrange(new Rect(decorationOrigin, _decoration.DesiredSize));

      // The text is centred using its height plus the value from Assets.GetLeading. For example, a
      // row 24 high with text 18 high and leading 2 gives a top of (24 - 20) / 2 = 2. Math.Round
      // keeps each origin on whole units.
      double textHeight = _text.DesiredSize.Height + Assets.GetLeading(_text);
      var textOrigin = new Point(decorationOrigin.X + _decoration.DesiredSize.Width + HorizontalPadding,
          Math.Round((finalSize.Height - textHeight) / 2d));
      _text.Arrange(new Rect(textOrigin, _text.DesiredSize));

      var chevronOrigin = new Point(textOrigin.X + _text.DesiredSize.Width + HorizontalPadding,
          Math.Round((finalSize.Height - _chevron.DesiredSize.Height) / 2d));
      _chevron.Arrange(new Rect(chevronOrigin, _chevron.DesiredSize));

      return finalSize;
    }

    protected virtual void OnSelectionChanged() {
      SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
  }
}
