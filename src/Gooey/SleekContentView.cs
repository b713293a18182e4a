/*
 * A Grid that holds one ContentPanel at a time. Setting Content swaps the panel at once: the old
 * one is removed and the new one is added. SetContentAnimated does the same swap with motion. It
 * slides and fades the old panel out, then slides and fades the new one in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Dawn.Gooey {
  public class SleekContentView : Grid {

    private const double AnimationDuration = 0.5;
    private const double SlideDistance = 40;

    private ContentPanel _content;
    public ContentPanel Content {
      get { return _content; }
      set { SetContent(value); }
    }

    /// <summary>
    /// Passing null only removes the current panel.
    /// </summary>
    private void SetContent(ContentPanel newContent) {
      if (_content != null) {
        Children.Remove(_content);
        _content = null;
      }

      if (newContent != null) {
        Children.Add(newContent);
        _content = newContent;
      }
    }

    /// <summary>
    /// Both panels are disabled while they move, so they take no input mid-animation. _content
    /// holds the new panel only after its entrance completes, and it is null in between. The
    /// outgoing panel is re-enabled after removal, so it works if it is shown again.
    /// </summary>
    private void SetContentAnimated(ContentPanel newContent) {
      Action entrance = () => {
        newContent.IsEnabled = false;
        Children.Add(newContent);
        var animation = TransitionInAnimation(newContent);
        animation.Completed += (s, e) => {
          newContent.IsEnabled = true;
          _content = newContent;
        };
        animation.Begin();
      };

      if (_content == null) {
        if (newContent != null) {
          entrance();
        }
        return;
      }

      _content.IsEnabled = false;
      var exitAnimation = TransitionOutAnimation(_content);
      exitAnimation.Completed += (s, e) => {
        Children.Remove(_content);
        _content.IsEnabled = true;
        _content = null;
        if (newContent != null) {
          entrance();
        }
      };
      exitAnimation.Begin();
    }

    private static Storyboard TransitionInAnimation(ContentPanel content) {
      return TransitionAnimation(content, true);
    }

    private static Storyboard TransitionOutAnimation(ContentPanel content) {
      return TransitionAnimation(content, false);
    }

    /// <summary>
    /// Inward motion runs from x = 40 to 0 with opacity 0 to 1, using ease-out. Outward motion runs
    /// from 0 to -40 with opacity 1 to 0, using ease-in. Both share one ease and last 0.5 seconds.
    /// </summary>
    private static Storyboard TransitionAnimation(ContentPanel content, bool inwards) {
      var animation = new Storyboard();

      var ease = new PowerEase {
        EasingMode = inwards ? EasingMode.EaseOut : EasingMode.EaseIn,
      };

      var slideInAnimation = new DoubleAnimation {
        EasingFunction = ease,
        From = inwards ? SlideDistance : 0,
        To = inwards ? 0 : -SlideDistance,
        Duration = TimeSpan.FromSeconds(AnimationDuration)
      };
      // A fresh TranslateTransform is set so the "RenderTransform.(TranslateTransform.X)" path
      // below has something to animate.
      content.RenderTransform = new TranslateTransform();
      Storyboard.SetTarget(slideInAnimation, content);
      Storyboard.SetTargetProperty(slideInAnimation, new PropertyPath("RenderTransform.(TranslateTransform.X)"));
      animation.Children.Add(slideInAnimation);

      var opacityInAnimation = new DoubleAnimation {
        EasingFunction = ease,
        From = inwards ? 0 : 1,
        To = inwards ? 1 : 0,
        Duration = TimeSpan.FromSeconds(AnimationDuration)
      };
      Storyboard.SetTarget(opacityInAnimation, content);
      Storyboard.SetTargetProperty(opacityInAnimation, new PropertyPath(UIElement.OpacityProperty));
      animation.Children.Add(opacityInAnimation);

      return animation;
    }
  }
}
