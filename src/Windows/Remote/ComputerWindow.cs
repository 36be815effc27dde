using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrataFen.Source.Models;
using DrataFen.Source.Remote.Computers;
using DrataFen.Source.Service;
using DrataFen.Source.Windows.Layout;

namespace DrataFen.Source.Windows.Remote;

// The window of one computer: its screen, the pointer and keys that drive it, the clipboard that
// follows the window in and out of focus, and files dropped on it. While it connects, asks to trust
// the computer's key, reconnects or has failed, a card over the picture says so.
public sealed class ComputerWindow : ChromeWindow
{
    static readonly Dictionary<Guid, ComputerWindow> windows = new();

    readonly ComputerSession session;
    readonly Image picture = new() { Stretch = Stretch.Uniform };
    readonly Border card = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(24), MaxWidth = 460 };
    readonly TextBlock heading = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly Spinner spinner = new() { Width = 24, Height = 24, Margin = new Thickness(0, 12, 0, 0) };
    readonly StackPanel buttons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
    readonly TextBlock notice = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    readonly DispatcherTimer noticeTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    WriteableBitmap? bitmap;
    int held;

    // Shows the computer's window, connecting it; a window already open comes forward.
    public static void Open(ComputerStore store, Guid id)
    {
        if (windows.TryGetValue(id, out var open))
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        if (store.Find(id) is null) return;
        var window = new ComputerWindow(store, id);
        windows[id] = window;
        window.Show();
    }

    // Disconnects the computer by closing its window.
    public static void CloseFor(Guid id)
    {
        if (windows.TryGetValue(id, out var open)) open.Close();
    }

    ComputerWindow(ComputerStore store, Guid id)
    {
        session = new ComputerSession(store, id);
        Title = session.Computer?.DisplayName ?? "";
        Width = 1024;
        Height = 700;
        AllowDrop = true;
        Focusable = true;

        var stack = new StackPanel();
        stack.Children.Add(heading);
        stack.Children.Add(message);
        stack.Children.Add(spinner);
        stack.Children.Add(buttons);
        card.Child = stack;
        card.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
        notice.SetResourceReference(TextBlock.BackgroundProperty, "WindowBackgroundBrush");
        // The screen starts below the title band, which drags the window.
        var grid = new Grid { Background = Brushes.Black, ClipToBounds = true, Margin = Theme.LayoutMetrics.TitleBarTopInset };
        grid.Children.Add(picture);
        grid.Children.Add(card);
        grid.Children.Add(notice);
        Content = grid;

        session.Changed += ShowPhase;
        session.PictureReady += Draw;
        session.PointerChanged += SetPointer;
        session.Guarded += Notice;
        noticeTimer.Tick += (_, _) => { noticeTimer.Stop(); notice.Visibility = Visibility.Collapsed; };

        picture.MouseMove += (_, e) => Point(e);
        picture.MouseDown += (_, e) => { picture.CaptureMouse(); Point(e); e.Handled = true; };
        picture.MouseUp += (_, e) => { Point(e); if (held == 0) picture.ReleaseMouseCapture(); e.Handled = true; };
        picture.MouseWheel += (_, e) => session.Wheel(0, e.Delta);
        PreviewKeyDown += (_, e) => e.Handled = Press(e, true);
        PreviewKeyUp += (_, e) => e.Handled = Press(e, false);
        Drop += Dropped;
        // The clipboard goes over when the window is entered and comes back when it is left.
        Activated += (_, _) => session.ClipboardOut();
        Deactivated += (_, _) => session.ClipboardIn();
        StateChanged += (_, _) => session.SetVisible(WindowState != WindowState.Minimized);
        grid.SizeChanged += (_, _) => session.Resize(Pixels(grid));
        Loaded += (_, _) => { session.Start(Pixels(grid)); ShowPhase(); };
        Closed += (_, _) =>
        {
            windows.Remove(session.Id);
            noticeTimer.Stop();
            session.Dispose();
        };
    }

    // The room the picture has, in the screen's pixels, which is what the computer is asked to fill.
    (int Width, int Height) Pixels(FrameworkElement area)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        return ((int)(area.ActualWidth * dpi.DpiScaleX), (int)(area.ActualHeight * dpi.DpiScaleY));
    }

    // Puts the card up for each phase but Connected; the last picture stays beneath it.
    void ShowPhase()
    {
        var name = session.Computer?.DisplayName ?? "";
        Title = name;
        buttons.Children.Clear();
        var busy = false;
        switch (session.Phase)
        {
            case ComputerSession.Phases.Connecting:
                Card(string.Format(Locale.Localized("ConnectingTo"), name), null);
                busy = true;
                break;
            case ComputerSession.Phases.AskingTrust:
                Card(string.Format(Locale.Localized("TrustHostKeyTitle"), name),
                    string.Format(Locale.Localized("TrustHostKeyDetail"), name) + "\n\n" + session.HostKeyToTrust);
                Button("Trust", session.Trust);
                Button("Cancel", Close);
                break;
            case ComputerSession.Phases.Reconnecting:
                Card(session.Message ?? "", null);
                busy = true;
                break;
            case ComputerSession.Phases.Failed:
                Card(Locale.Localized("CouldntConnect"), session.Message);
                // A changed host key is cured by trusting the new one, not by trying again.
                if (session.HostKeyRefused) Button("ComputerTrustNewKey", session.UpdateHostKey);
                else Button("TryAgain", session.TryAgain);
                Button("Cancel", Close);
                break;
            default:
                // The keys go to the computer once the card is gone.
                if (card.Visibility == Visibility.Visible) Keyboard.Focus(this);
                card.Visibility = Visibility.Collapsed;
                // A computer that can be seen but not driven says why, and keeps saying it.
                if (session.InputProblem is { } problem) Notice(problem, false);
                else if (!noticeTimer.IsEnabled) notice.Visibility = Visibility.Collapsed;
                break;
        }
        spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    void Card(string title, string? text)
    {
        card.Visibility = Visibility.Visible;
        heading.Text = title;
        message.Text = text ?? "";
        message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    void Button(string key, Action action)
    {
        var button = new Button { Content = Locale.Localized(key), Margin = new Thickness(0, 0, 8, 0), IsDefault = buttons.Children.Count == 0 };
        button.SetResourceReference(StyleProperty, buttons.Children.Count == 0 ? "DefaultPushButtonStyle" : "PushButtonStyle");
        button.Click += (_, _) => action();
        buttons.Children.Add(button);
    }

    void Notice(string text) => Notice(text, true);

    void Notice(string text, bool passes)
    {
        notice.Text = text;
        notice.Visibility = Visibility.Visible;
        noticeTimer.Stop();
        if (passes) noticeTimer.Start();
    }

    // Copies what changed of the computer's picture onto the window's bitmap.
    void Draw() => session.Picture.Show((width, height, pixels, changed) =>
    {
        if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
        {
            bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            picture.Source = bitmap;
            changed = null;
        }
        if (changed is null) bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0, 0);
        else foreach (var rect in changed) bitmap.WritePixels(rect, pixels, width * 4, rect.X, rect.Y);
    });

    // The computer's pointer picture, with its hot spot, over the window's picture.
    void SetPointer(ScreenEvent.Pointer pointer)
    {
        try
        {
            using var stream = new MemoryStream(CursorFile(pointer.Png, pointer.Width, pointer.Height, pointer.HotX, pointer.HotY));
            picture.Cursor = new Cursor(stream);
        }
        catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException) { }
    }

    // A .cur file holding the PNG: Windows takes PNG entries in cursor files, with the hot spot in
    // the directory entry.
    internal static byte[] CursorFile(byte[] png, double width, double height, double hotX, double hotY)
    {
        var file = new MemoryStream();
        var writer = new BinaryWriter(file);
        writer.Write((ushort)0);
        writer.Write((ushort)2);
        writer.Write((ushort)1);
        writer.Write((byte)(width >= 256 ? 0 : width));
        writer.Write((byte)(height >= 256 ? 0 : height));
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((ushort)hotX);
        writer.Write((ushort)hotY);
        writer.Write(png.Length);
        writer.Write(22);
        writer.Write(png);
        return file.ToArray();
    }

    // Where the mouse is on the computer's screen, in its pixels, with the buttons held.
    void Point(MouseEventArgs e)
    {
        if (bitmap is null || picture.ActualWidth <= 0 || picture.ActualHeight <= 0) return;
        var at = e.GetPosition(picture);
        held = (e.LeftButton == MouseButtonState.Pressed ? 1 : 0)
            | (e.RightButton == MouseButtonState.Pressed ? 2 : 0)
            | (e.MiddleButton == MouseButtonState.Pressed ? 4 : 0);
        session.Pointer(at.X * bitmap.PixelWidth / picture.ActualWidth, at.Y * bitmap.PixelHeight / picture.ActualHeight, held);
    }

    // Keys go to the computer while it takes them, Alt and F10 included.
    bool Press(KeyEventArgs e, bool down)
    {
        if (!session.TakesInput || Usage(e.Key == Key.System ? e.SystemKey : e.Key) is not { } usage) return false;
        session.Key(usage, down);
        return true;
    }

    // The USB keyboard usage of a key, which is how the computer is told of it.
    static int? Usage(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 0x04 + (key - Key.A),
        >= Key.D1 and <= Key.D9 => 0x1E + (key - Key.D1),
        Key.D0 => 0x27,
        >= Key.F1 and <= Key.F12 => 0x3A + (key - Key.F1),
        >= Key.NumPad1 and <= Key.NumPad9 => 0x59 + (key - Key.NumPad1),
        Key.NumPad0 => 0x62,
        _ => Array.IndexOf(Keys, key) is var at and >= 0 ? Usages[at] : null,
    };

    static readonly Key[] Keys =
    [
        Key.Return, Key.Escape, Key.Back, Key.Tab, Key.Space, Key.OemMinus, Key.OemPlus, Key.OemOpenBrackets, Key.Oem6, Key.Oem5,
        Key.Oem1, Key.OemQuotes, Key.Oem3, Key.OemComma, Key.OemPeriod, Key.OemQuestion, Key.CapsLock,
        Key.Snapshot, Key.Scroll, Key.Pause, Key.Insert, Key.Home, Key.PageUp, Key.Delete, Key.End, Key.PageDown,
        Key.Right, Key.Left, Key.Down, Key.Up, Key.NumLock, Key.Divide, Key.Multiply, Key.Subtract, Key.Add, Key.Decimal,
        Key.Oem102, Key.Apps, Key.LeftCtrl, Key.LeftShift, Key.LeftAlt, Key.LWin, Key.RightCtrl, Key.RightShift, Key.RightAlt, Key.RWin,
    ];

    static readonly int[] Usages =
    [
        0x28, 0x29, 0x2A, 0x2B, 0x2C, 0x2D, 0x2E, 0x2F, 0x30, 0x31,
        0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39,
        0x46, 0x47, 0x48, 0x49, 0x4A, 0x4B, 0x4C, 0x4D, 0x4E,
        0x4F, 0x50, 0x51, 0x52, 0x53, 0x54, 0x55, 0x56, 0x57, 0x63,
        0x64, 0x65, 0xE0, 0xE1, 0xE2, 0xE3, 0xE4, 0xE5, 0xE6, 0xE7,
    ];

    // Files dropped on the window land on the computer's desktop.
    async void Dropped(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        try { await session.Drop(paths); }
        catch (Exception error) when (error is ComputerCopyException or ComputerLinkException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AlertWindow.ShowError(this, string.Format(Locale.Localized("ComputerCouldntSend"), session.Computer?.DisplayName), error.Message);
        }
    }
}
