/*
 * Shows the caller number and status in a window near the top-right of the work area without
 * taking focus. Once the native window exists, extended styles make it click-through, keep it off
 * the taskbar and stop activation, and a message hook also refuses activation on mouse clicks.
 * ShowCall updates the text, repositions and shows the window; HideOverlay only hides it, so the
 * same window is reused for every call.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CallerOverlay.App.Windows;

public partial class OverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public OverlayWindow()
    {
        InitializeComponent();
        // The styles need the native handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => ApplyClickThroughAndNoActivate();
        Loaded += (_, _) => PositionTopRight();
    }

    public void ShowCall(string number, string status)
    {
        NumberText.Text = number;
        StatusText.Text = status;
        // Repositioning on every call follows work-area changes; with a 1920-pixel work area and
        // Width 360, Left becomes 1544.
        PositionTopRight();

        if (!IsVisible)
        {
            Show();
        }

        Opacity = 1;
    }

    public void HideOverlay()
    {
        Hide();
    }

    private void PositionTopRight()
    {
        var workArea = SystemParameters.WorkArea;
        Left = workArea.Right - Width - 16;
        Top = workArea.Top + 16;
    }

    private void ApplyClickThroughAndNoActivate()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var exStyle = GetWindowLong(hwnd, GwlExStyle);
        // ORing keeps the existing extended style bits and only adds these three.
        exStyle |= WsExTransparent | WsExToolWindow | WsExNoActivate;
        SetWindowLong(hwnd, GwlExStyle, exStyle);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var source = PresentationSource.FromVisual(this) as HwndSource;
        // The hook refuses activation on clicks in addition to the WS_EX_NOACTIVATE style.
        source?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // WM_MOUSEACTIVATE — never take focus when clicked
        const int wmMouseActivate = 0x0021;
        const int maNoActivate = 3;

        if (msg == wmMouseActivate)
        {
            handled = true;
            return new IntPtr(maNoActivate);
        }

        // Returning zero with handled left false lets WPF process every other message normally.
        return IntPtr.Zero;
    }
}
