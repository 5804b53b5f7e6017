/*
 * Drives a live RemoteDiagnosisWindow through layout and colour checks, and must run on the
 * window's dispatcher thread because Idle waits on the current dispatcher. It calls the window's
 * private work-area fitting method for several simulated monitor scales. It then resizes the
 * dialog to three sizes, saves PNG screenshots with the category drop-down closed and open, and
 * confirms the footer controls stay inside the client area. Next it checks text contrast for the
 * collapsed combo box and for every popup item across hover, selection, keyboard focus and
 * disabled states. It ends by checking keyboard focus on Send. A failed Check throws, while layout
 * problems are collected and reported together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WpfMediaBrush = System.Windows.Media.Brush;
using WpfMediaBrushes = System.Windows.Media.Brushes;
using WpfMediaColor = System.Windows.Media.Color;
using WpfMediaPen = System.Windows.Media.Pen;
using WpfMediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace DriverPilot;

#pragma warning disable CA1416

public static class RemoteLayoutTests
{
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RectNative rect);

    /// <summary>
    /// The thrown message starts with "FAIL: ", and the exception ends Run at the first failed
    /// assertion.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception("FAIL: " + message); }

    /// <summary>
    /// The short delay lets animations and timers start. The empty operation at ApplicationIdle
    /// priority completes only after pending layout and render work has been processed.
    /// </summary>
    private static async Task Idle()
    {
        await Task.Delay(80);
        await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Walks the visual tree depth-first. It yields a match and still descends into it, so nested
    /// matches are returned too.
    /// </summary>
    private static IEnumerable<T> Children<T>(DependencyObject root) where T : DependencyObject
    {
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            foreach (T nested in Children<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// The bitmap takes the window's screen rectangle in device pixels. Flag 2 asks PrintWindow for
    /// full rendered content. The HDC is released in finally so the Graphics can be disposed and
    /// the bitmap used afterwards.
    /// </summary>
    private static Bitmap Capture(nint hwnd)
    {
        Check(GetWindowRect(hwnd, out RectNative r), "capture rectangle");
        Bitmap bmp = new(r.Right - r.Left, r.Bottom - r.Top);
        using Graphics graphics = Graphics.FromImage(bmp);
        nint dc = graphics.GetHdc();
        try { Check(PrintWindow(hwnd, dc, 2), "PrintWindow captures HWND"); }
        finally { graphics.ReleaseHdc(dc); }
        return bmp;
    }

    private static void Screenshot(Window window, ComboBox combo, string path)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        using Bitmap image = Capture(handle);
        // An open popup renders in its own HWND, which the owner capture does not contain. It is
        // captured separately and drawn at the offset between the two screen rectangles. For
        // example, an owner at (100,50) and a popup at (160,300) give a drawing position of
        // (60,250).
        Popup? popup = Children<Popup>(combo).FirstOrDefault(p => p.IsOpen);
        if (popup?.Child is Visual visual && PresentationSource.FromVisual(visual) is HwndSource hwndSource)
        {
            using Bitmap overlay = Capture(hwndSource.Handle);
            GetWindowRect(handle, out RectNative owner);
            GetWindowRect(hwndSource.Handle, out RectNative item);
            using Graphics g = Graphics.FromImage(image);
            g.DrawImageUnscaled(overlay, item.Left - owner.Left, item.Top - owner.Top);
        }
        image.Save(path, ImageFormat.Png);
    }

    private static double Luminance(WpfMediaSolidColorBrush brush)
    {
        // Linearizes an sRGB channel. For example, 128 gives n ≈ 0.502, and
        // ((0.502+0.055)/1.055)^2.4 ≈ 0.216.
        static double C(byte v) { double n = v / 255.0; return n <= 0.04045 ? n / 12.92 : Math.Pow((n + 0.055) / 1.055, 2.4); }
        WpfMediaColor c = brush.Color;
        // Weighted sum of the linear channels, which gives 1.0 for white and 0 for black.
        return 0.2126 * C(c.R) + 0.7152 * C(c.G) + 0.0722 * C(c.B);
    }

    private static void Contrast(WpfMediaBrush foreground, WpfMediaBrush background, string name)
    {
        Check(foreground is WpfMediaSolidColorBrush && background is WpfMediaSolidColorBrush, name + " concrete brushes");
        double a = Luminance((WpfMediaSolidColorBrush)foreground), b = Luminance((WpfMediaSolidColorBrush)background);
        // The ratio is (lighter+0.05)/(darker+0.05). Black on white gives 1.05/0.05 = 21, and the
        // pass threshold is 4.5. Gradient or other non-solid brushes already fail at the preceding
        // check.
        Check((Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05) >= 4.5, name + " text contrast >= 4.5");
    }

    public static async Task Run(RemoteDiagnosisWindow window, string output)
    {
        ComboBox combo = (ComboBox)window.FindName("RemoteCategory");
        // Saved so the selection can be restored after the popup loop selects each item.
        int originalSelection = combo.SelectedIndex;
        System.Drawing.Rectangle work = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
        System.Windows.DpiScale owner100 = VisualTreeHelper.GetDpi(window);
        // WorkingArea is in device pixels, so it is divided by the DPI scale to compare with DIPs.
        // For example, 1040 px at scale 1.5 allows 693.3 DIPs.
        Check(window.Height <= work.Height / owner100.DpiScaleY, "initial dialog height fits monitor work area in DIPs");
        MethodInfo? fit = typeof(RemoteDiagnosisWindow).GetMethod("FitWorkArea", BindingFlags.Instance | BindingFlags.NonPublic);
        Check(fit != null, "responsive work-area constraint exists");
        foreach (double scale in new[] { 1.0, 1.25, 1.5, 2.0 })
        {
            // Reflection is needed because the method is non-public. The arguments model a
            // 1920x1040 work area in DIPs at each scale, for example 960x520 at 2.0.
            fit!.Invoke(window, new object[] { 1920 / scale, 1040 / scale });
            Check(window.Height <= 1040 / scale && window.MinHeight <= 1040 / scale, "work area height at scale " + scale);
            Check(window.Width <= 1920 / scale && window.MinWidth <= 1920 / scale, "work area width at scale " + scale);
        }
        // Applies the real monitor's constraints again before the size passes.
        fit!.Invoke(window, new object[] { work.Width / owner100.DpiScaleX, work.Height / owner100.DpiScaleY });
        List<string> errors = new();
        foreach ((double width, double height, string name) in new[] { (1000d, 940d, "default"), (760d, 620d, "minimum"), (760d, 520d, "scaled-200") })
        {
            // MinHeight is lowered first so that a height such as 520 in the scaled-200 case is
            // not clamped back up by a larger minimum.
            window.MinHeight = Math.Min(window.MinHeight, height);
            window.Width = width; window.Height = height;
            combo.BringIntoView();
            window.UpdateLayout();
            await Idle();
            Screenshot(window, combo, Path.Combine(output, $"dialog-{name}.png"));
            combo.IsDropDownOpen = true;
            await Idle();
            // Extra wait before the screenshot so the drop-down's opening appearance has time to
            // settle.
            await Task.Delay(350);
            Screenshot(window, combo, Path.Combine(output, $"dropdown-{name}.png"));
            combo.IsDropDownOpen = false;
            await Idle();
            FrameworkElement layoutRoot = (FrameworkElement)window.Content;
            foreach (string id in new[] { "RemoteConsent", "RemoteReview", "RemoteSend", "RemoteExport" })
            {
                FrameworkElement element = (FrameworkElement)window.FindName(id);
                System.Windows.Point p = element.TransformToAncestor(layoutRoot).Transform(new System.Windows.Point(0, 0));
                // Maps each element's top-left corner into the content root and allows 0.5 DIP of
                // rounding at the right and bottom edges.
                if (p.X < 0 || p.Y < 0 || p.X + element.ActualWidth > layoutRoot.ActualWidth + 0.5 || p.Y + element.ActualHeight > layoutRoot.ActualHeight + 0.5) errors.Add(name + " persistent footer outside client: " + id);
            }
        }
        Check(errors.Count == 0, string.Join("; ", errors));
        combo.ApplyTemplate();
        Border face = combo.Template.FindName("Face", combo) as Border ?? throw new Exception("FAIL: themed collapsed face replaces OS chrome");
        TextBlock value = combo.Template.FindName("SelectionText", combo) as TextBlock ?? throw new Exception("FAIL: collapsed selected text is explicitly themed");
        Contrast(value.Foreground, face.Background, "collapsed selected value");
        // IsMouseOver is read-only, so its private key is fetched to force the hover state. The
        // finally block clears the state again even when the contrast check fails.
        DependencyPropertyKey mouseKey = (DependencyPropertyKey)typeof(UIElement).GetField("IsMouseOverPropertyKey", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        try
        {
            combo.SetValue(mouseKey, true);
            await Idle();
            Contrast(value.Foreground, face.Background, "hover collapsed selected value");
        }
        finally { combo.SetValue(mouseKey, false); }
        window.Activate();
        System.Diagnostics.Stopwatch activationDeadline = System.Diagnostics.Stopwatch.StartNew();
        // Polls for up to two seconds because the focus checks below need the dialog to be the
        // active window.
        while (!window.IsActive && activationDeadline.Elapsed < System.TimeSpan.FromSeconds(2))
        {
            await Task.Delay(10);
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }
        Check(window.IsActive, "dialog activated for real keyboard focus within test deadline");
        combo.IsDropDownOpen = true;
        await Idle();
        foreach (object item in combo.Items)
        {
            // Containers exist only once the open drop-down has been laid out, hence the Idle
            // after opening. A missing container would make this cast fail.
            ComboBoxItem container = (ComboBoxItem)combo.ItemContainerGenerator.ContainerFromItem(item);
            container.ApplyTemplate();
            Border bg = (Border)container.Template.FindName("ItemBorder", container);
            ContentPresenter text = (ContentPresenter)container.Template.FindName("ItemText", container);
            // Checks both the foreground inherited by the presenter and each TextBlock that is
            // actually rendered inside it.
            Contrast(TextBlock.GetForeground(text), bg.Background, "popup item");
            foreach (TextBlock block in Children<TextBlock>(text)) Contrast(block.Foreground, bg.Background, "actual popup text");
            container.IsSelected = true;
            await Idle();
            Contrast(TextBlock.GetForeground(text), bg.Background, "selected popup item");
            container.Focus();
            await Idle();
            Check(container.IsKeyboardFocusWithin, "popup item keyboard focus");
            Contrast(TextBlock.GetForeground(text), bg.Background, "keyboard highlighted popup item");
            Contrast(bg.BorderBrush, bg.Background, "keyboard focus ring");
            // After the disabled state is checked, the item is enabled again so later items and
            // the final focus checks are not affected.
            container.IsEnabled = false;
            await Idle();
            Contrast(TextBlock.GetForeground(text), bg.Background, "disabled popup item");
            container.IsEnabled = true;
        }
        combo.IsDropDownOpen = false;
        combo.IsEnabled = false;
        await Idle();
        Contrast(value.Foreground, face.Background, "disabled collapsed value");
        combo.IsEnabled = true;
        combo.SelectedIndex = originalSelection;
        ((CheckBox)window.FindName("RemoteConsent")).IsChecked = true;
        ((Button)window.FindName("RemoteReview")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Button send = (Button)window.FindName("RemoteSend");
        // Consent is checked and Review's Click is raised just before this line, so Send is
        // expected to take keyboard focus and then pass focus onward.
        Check(send.Focus() && send.IsKeyboardFocused, "enabled send keyboard focus");
        Check(send.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)), "footer keyboard traversal");
    }

    /// <summary>
    /// Four ints in Win32 RECT order (left, top, right, bottom), so GetWindowRect can fill it
    /// directly.
    /// </summary>
    private struct RectNative { public int Left, Top, Right, Bottom; }
}

#pragma warning restore CA1416
