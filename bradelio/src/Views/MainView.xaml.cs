/*
 * Hosts the app's main window. It creates one static tray icon and starts the auto-updater. Tokens
 * reach the view model from the command line or from WM_COPYDATA messages. Tokens that arrive
 * before OnContentRendered reads the view model from DataContext are held in pendingArg and
 * replayed there. Bind links start a local bridge on a port; other tokens clear the log and start
 * a job on a background task, and the window is minimized when the job starts. Device-change
 * messages are throttled by a two-second timer before the connection is refreshed off the UI
 * thread.
 */
using System;
using AutoUpdaterDotNET;
using MaterialDesignThemes.Wpf;
using System.Configuration;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using bradelio.Utils;
using bradelio.ViewModels;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace bradelio.Views;

/// <summary>
/// MainView.xaml 的互動邏輯
/// </summary>
public partial class MainView : Window
{
    /// <summary>
    /// Kept so that OnContentRendered can process args[0] once the view model exists; only the
    /// first element is ever used.
    /// </summary>
    internal string[] args { get; }
    private MainViewModel viewModel;
    /// <summary>
    /// Static, so AddTrayIcon creates at most one icon per process, however many windows are built.
    /// </summary>
    private static NotifyIcon trayIcon;
    /// <summary>
    /// Holds a single token; a second token arriving before the view model exists overwrites the
    /// first.
    /// </summary>
    private string pendingArg;

    // --- 设备连接检测 ---
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVNODES_CHANGED = 0x0007;
    private System.Windows.Threading.DispatcherTimer deviceChangeTimer;
    // --- 本地桥接 ---
    private const string BindPrefix = "calltuboc://bind/";
    // 窗口标题：后启动的实例按它找到本窗口，把链接交过来
    public const string WindowTitle = "TeltaTia";
    public MainView(string[] args)
    {
        this.args = args;
        AddTrayIcon();
        InitializeComponent();

        // The update feed address is read from the application's config file.
        AutoUpdater.Start(ConfigurationManager.AppSettings["UpdateUrl"]);

        //最小化
        btnMin.Click += (s, e) =>
        {
            this.WindowState = WindowState.Minimized;
        };
        //关闭
        btnClose.Click += (s, e) =>
        {
            // The close button only minimizes; the process ends through the tray menu's exit item.
            WindowState = WindowState.Minimized;
        };

        //拖动
        GarneviaContent.MouseMove += (s, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
    }

    private void AddTrayIcon()
    {
        // Because of this early return, only the first window wires the tray handlers, and they
        // capture that window.
        if (trayIcon != null) return;
        // 托盘图标
        trayIcon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath),
            Text = @"TeltaTia"
        };
        trayIcon.DoubleClick += (s, e) =>
        {
            WindowState = WindowState.Normal;
            Visibility = Visibility.Visible;
            ShowInTaskbar = true;
            Activate();
        };
        trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();

        trayIcon.ContextMenuStrip.Items.Add("驱动下载", null, (sender, eventArgs) =>
        {
            BrowserHelper.OpenBrowserUrl("https://www.vendor.example/download", BrowserHelper.BrowserType.Google);
        });
        trayIcon.Visible = true;
        trayIcon.ContextMenuStrip.Items.Add("退出", null, (sender, eventArgs) =>
        {
            trayIcon.Dispose();
            Application.Current.Shutdown();
        });
        trayIcon.Visible = true;
    }
    /// <summary>
    /// 首次渲染后处理启动参数
    /// </summary>
    /// <param name="e"></param>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Throws if DataContext is not a MainViewModel. Until this assignment, DealDevice parks
        // tokens instead of running them.
        viewModel = (MainViewModel)this.DataContext;
        // The pattern guards against both null and empty args.
        if (args is { Length: > 0 }) { DealDevice(args[0]); }
        if (pendingArg != null)   // 冷启动挂起的 CopyData
        {
            // The slot is cleared before the call, so the token is not replayed again.
            string p = pendingArg; pendingArg = null;
            DealDevice(p);
        }
        // 首启自动连接设备
        System.Threading.Tasks.Task.Run(() => { try { viewModel.RefreshConnection(); } catch { } });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Null-conditional because the window can close before OnContentRendered sets viewModel.
        viewModel?.disconnect();
        trayIcon?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// 监听客户端发来的 Copy Data 数据
    /// </summary>
    /// <param name="e"></param>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook can only be added once the HWND exists, which is why it sits here.
        if (PresentationSource.FromVisual(this) is HwndSource src) src.AddHook(WndProc);
    }

    protected virtual IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case Note.WM_COPYDATA:
                // Copies the structure that lParam points to and passes its lpData on as the
                // token.
                var st = (Note.CopyData)Marshal.PtrToStructure(lParam, typeof(Note.CopyData));
                DealDevice(st.lpData);
                break;
            // 有设备插拔变动时，节流后重新自动连接
            case WM_DEVICECHANGE:
            {
                if (wParam.ToInt32() == DBT_DEVNODES_CHANGED) ScheduleConnectionRefresh();
                break;
            }
        }

        // handled is never set, so every message still gets default processing.
        return IntPtr.Zero;
    }

    /// <summary>
    /// 设备变化后 2 秒再重连(节流)
    /// </summary>
    private void ScheduleConnectionRefresh()
    {
        // Device changes before the view model exists are dropped, not queued.
        if (viewModel == null) return;
        if (deviceChangeTimer == null)
        {
            deviceChangeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            deviceChangeTimer.Tick += (s, e) =>
            {
                deviceChangeTimer.Stop();
                System.Threading.Tasks.Task.Run(() => { try { viewModel.RefreshConnection(); } catch { } });
            };
        }
        // Stop then Start restarts the countdown. For example, five events within one second
        // produce a single refresh two seconds after the last one.
        deviceChangeTimer.Stop();
        deviceChangeTimer.Start();
    }

    /// <summary>
    /// 网页激活本地桥接: calltuboc://bind/{port} -> 后台绑定端口
    /// </summary>
    private bool TryHandleBind(string arg)
    {
        // The prefix match is case-insensitive. A false result tells DealDevice to continue with
        // the job flow.
        if (arg == null || !arg.ToLower().StartsWith(BindPrefix)) return false;
        if (!int.TryParse(arg.Substring(BindPrefix.Length).Replace("/", "").Trim(), out int port)) return true;
        System.Threading.Tasks.Task.Run(() => { try { viewModel.BindLocalBridge(port); } catch { } });
        return true;
    }

    /// <summary>
    /// 设备执行流程
    /// </summary>
    /// <param name="token"></param>
    private void DealDevice(string token)
    {
        if (viewModel == null) { pendingArg = token; return; }   // 冷启动:等 viewModel 建好再处理
        if (TryHandleBind(token)) return;                   // 本地桥接:不走测色流程
        // 非 UI 线程执行,避免阻塞窗口
        System.Threading.Tasks.Task.Run(() => {
            try {
                viewModel.ClearLog();
                // Dispatcher.Invoke is needed because this runs on a pool thread; the window is
                // minimized only when StartJob returns true.
                if (viewModel.StartJob(token))
                    Dispatcher.Invoke(() => { WindowState = WindowState.Minimized; });
            } catch { }
        });
    }

    private void Window_Initialized(object sender, EventArgs e)
    {
        // Pins the window to the bottom-right of the work area. For example, with right 1920,
        // bottom 1040 and a 300×200 window, this gives Left 1620 and Top 840.
        SizeChanged += (o, a) =>
        {
            Rect r = SystemParameters.WorkArea;
            Left = r.Right - ActualWidth;
            Top = r.Bottom - ActualHeight;
        };
    }
}
