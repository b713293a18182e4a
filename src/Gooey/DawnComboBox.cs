/*
 * A drop-down picker drawn as a globe image, the current item's text and a small downward chevron
 * in one row. Clicking it opens a fresh popup listing Source. Hovering an entry only moves the
 * highlight; clicking one closes the popup and sets SelectedIndex, which updates the text,
 * remeasures and raises SelectionChanged. Source must be filled before SelectedIndex is set or the
 * control is clicked, since both read it directly.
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
using Daybreak.Gooey;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Dawn.Gooey
{
    public class DawnComboBox : SleekElement
    {
        public List<string> Source;

        /// <summary>
        /// -1 means no selection and shows empty text. Any other value must be a valid Source
        /// index, or indexing Source throws ArgumentOutOfRangeException after _selectedIndex is
        /// already stored.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                _text.Text = _selectedIndex > -1 ? Source[_selectedIndex] : "";
                InvalidateMeasure();
                // Fires on every assignment, even when the index is unchanged.
                OnSelectionChanged();
            }
        }

        public event EventHandler SelectionChanged;

        private Brush ForegroundColour => Brushes.White;
        /// <summary>
        /// A new brush is built on each read; the text and chevron switch to it while the pointer
        /// is over the control.
        /// </summary>
        private Brush HoverColour => new SolidColorBrush(Colours.Black2);

        private const double HorizontalPadding = 9;

        private int _selectedIndex = -1;

        private readonly SleekImage _decoration;
        private readonly TextBlock _text;
        private readonly Polygon _chevron;

        /// <summary>
        /// Popup list whose highlight follows the pointer independently of the committed selection;
        /// selectionFunc receives an item's Index only when that item is clicked.
        /// </summary>
        private class SelectableItemsControl : ItemsControl
        {
            private SleekComboBoxItem _selectedItem;

            /// <summary>
            /// Clears the previous highlight so only one row shows the selected background at a
            /// time.
            /// </summary>
            private void SelectItem(SleekComboBoxItem item)
            {
                if (_selectedItem != null) _selectedItem.IsSelected = false;
                _selectedItem = item;
                _selectedItem.IsSelected = true;
            }

            public SelectableItemsControl(IEnumerable<string> items, int selectedIndex, Action<int> selectionFunc)
            {
                Focusable = false;
                // Select is lazy, so items, their handlers and the initial highlight of the row at
                // selectedIndex are created when the ItemsControl enumerates ItemsSource, not in
                // this constructor.
                ItemsSource = items.Select((text, index) =>
                {
                    var item = new SleekComboBoxItem
                    {
                        Text = text,
                        Index = index,
                    };

                    if (index == selectedIndex)
                    {
                        SelectItem(item);
                    }

                    item.MouseEnter += (o, a) =>
                    {
                        SelectItem(item);
                    };

                    item.Click += (o, a) =>
                    {
                        selectionFunc(item.Index);
                    };
                    return item;
                });
            }
        }

        public DawnComboBox()
        {
            _decoration = new SleekImage(Assets.AssetUri("globe.png"));
            Children.Add(_decoration);

            _text = new TextBlock
            {
                Style = Assets.ComboBoxTextStyle(),
                Foreground = ForegroundColour
            };
            Children.Add(_text);

            // Points (0,0), (10,0) and (5,5) form a triangle 10 wide and 5 tall with its point at
            // the bottom.
            _chevron = new Polygon
            {
                Fill = ForegroundColour,
                Points = new PointCollection
                {
                    new Point(0, 0),
                    new Point(10, 0),
                    new Point(5, 5)
                }
            };
            Children.Add(_chevron);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            _text.Foreground = HoverColour;
            _chevron.Fill = HoverColour;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _text.Foreground = ForegroundColour;
            _chevron.Fill = ForegroundColour;
        }

        /// <summary>
        /// Each mouse-up builds a new popup anchored to the text; with StaysOpen false, it closes
        /// when the user clicks outside it, and it is removed once closed.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            var popup = new Popup
            {
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Slide,
                PlacementTarget = _text,
                StaysOpen = false
            };

            // The callback closes the popup before committing the index, so SelectionChanged
            // handlers run with the list already closed.
            var list = new SelectableItemsControl(Source, SelectedIndex, idx =>
            {
                popup.IsOpen = false;
                SelectedIndex = idx;
            })
            {
                Background = Brushes.Black,
                BorderBrush = new SolidColorBrush(Colours.Black8),
                BorderThickness = new Thickness(1)
            };
            list.Loaded += (s, a) =>
            {
                Keyboard.Focus(list);
            };

            popup.Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list,
            };

            popup.Closed += (s, a) => Children.Remove(popup);
            Children.Add(popup);
            popup.IsOpen = true;
        }

        /// <summary>
        /// Width is the three children plus two 9-unit gaps, e.g. a 16-wide image, 50-wide text and
        /// 10-wide chevron give 16 + 9 + 50 + 9 + 10 = 94. Height is the tallest child.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            _decoration.Measure(availableSize);
            _text.Measure(availableSize);
            _chevron.Measure(availableSize);

            var height = Math.Max(Math.Max(_decoration.DesiredSize.Height, _text.DesiredSize.Height), _chevron.DesiredSize.Height);
            var width = _decoration.DesiredSize.Width + HorizontalPadding + _text.DesiredSize.Width + HorizontalPadding + _chevron.DesiredSize.Width;
            return new Size(width, height);
        }

        /// <summary>
        /// Each child is centred vertically and rounded to a whole unit; for a height of 20, the
        /// 5-tall chevron sits at y = round(7.5) = 8.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var decorationPosition = new Point(0, Math.Round((finalSize.Height - _decoration.DesiredSize.Height) / 2.0));
            _decoration.Arrange(new Rect(decorationPosition, _decoration.DesiredSize));

            // Adding the leading from GetLeading to the text height before centring shifts the
            // text up by half that leading.
            var textHeightAdjusted = _text.DesiredSize.Height + Assets.GetLeading(_text);
            var textPosition = new Point(decorationPosition.X + _decoration.DesiredSize.Width + HorizontalPadding, Math.Round((finalSize.Height - textHeightAdjusted) / 2.0));
            _text.Arrange(new Rect(textPosition, _text.DesiredSize));

            var chevronPosition = new Point(textPosition.X + _text.DesiredSize.Width + HorizontalPadding, Math.Round((finalSize.Height - _chevron.DesiredSize.Height) / 2.0));
            _chevron.Arrange(new Rect(chevronPosition, _chevron.DesiredSize));

            return finalSize;
        }

        protected virtual void OnSelectionChanged()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private class SleekComboBoxItem : SleekElement
        {
            private readonly TextBlock _textBlock;

            public int Index { get; set; }

            public string Text
            {
                set
                {
                    _textBlock.Text = value;
                    InvalidateMeasure();
                }
            }


            /// <summary>
            /// Write-only: true gives the row a Black8 background, false a transparent one.
            /// </summary>
            public bool IsSelected
            {
                set { _textBlock.Background = value ? new SolidColorBrush(Colours.Black8) : Brushes.Transparent; }
            }

            public SleekComboBoxItem()
            {
                // The 40-unit right padding makes every row wider than its text.
                _textBlock = new TextBlock
                {
                    Padding = new Thickness(10, 5, 40, 5),
                    Style = Assets.ComboBoxItemTextStyle()
                };
                Children.Add(_textBlock);
            }

            /// <summary>
            /// Click is raised on the preview mouse-up, and the event is marked handled so the
            /// bubbling MouseUp that follows is stopped.
            /// </summary>
            protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
            {
                base.OnPreviewMouseUp(e);
                OnClick();
                e.Handled = true;
            }

            protected override Size MeasureOverride(Size availableSize)
            {
                _textBlock.Measure(availableSize);
                // Desired size is the text block's, rounded up to whole units, e.g. 47.3 by 15.9
                // becomes 48 by 16.
                return new Size(Math.Ceiling(_textBlock.DesiredSize.Width), Math.Ceiling(_textBlock.DesiredSize.Height));
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                _textBlock.Arrange(new Rect(finalSize));
                return finalSize;
            }

            public event EventHandler Click;

            private void OnClick() => Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
