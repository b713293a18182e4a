/*
 * Builds the fixed-size, borderless main window, centred on screen, with a SleekPanel as its only
 * content. Once the native handle exists, it hooks the window procedure so that a ShowMessage
 * broadcast restores and activates it. The hook never marks messages handled, so normal processing
 * continues.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Dawn.Win32;

namespace Dawn.Gooey {
  public class DawnWindow : Window {

    public SleekPanel MainPanel { get; }

    public DawnWindow() {
      Width = 960;
      Height = 600;
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.CanMinimize;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;

      MainPanel = new SleekPanel(this);
      Content = MainPanel;

      SourceInitialized += (s, a) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
    }

    // a second instance broadcasts ShowMessage: bring this one to the front
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
      if (msg == WinMessages.ShowMessage) {
        WindowState = WindowState.Normal;
        Activate();
      }
      return IntPtr.Zero;
    }
  }
}
