/*
 * Hosts the main window, binds it to a new MainViewModel, and keeps a notification-area icon whose
 * menu can show the window, start a complete scan or exit. Minimizing and closing read the view
 * model's tray settings each time to decide whether to hide the window instead. App.ExitRequested
 * is the shared switch: it must be set before Close or Shutdown, or the closing handler may cancel
 * the close and only hide the window. On the first render, a process that is not elevated gets a
 * dialog offering to restart elevated, to exit, or to carry on.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using SysSignInspectorPro.ViewModels;

namespace SysSignInspectorPro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serves as the DataContext and as the source of the tray settings, the scan command and
        /// the log.
        /// </summary>
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Set to null once the window really closes, so later `_tray?` calls do nothing.
        /// </summary>
        private NotifyIcon? _tray;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            SetupTray();
            StateChanged += OnStateChanged;
            Closing += OnWindowClosing;
            // A static App event, so the App can bring this window back even while it is hidden.
            App.ShowRequested += ShowFromTray;
            // Checked on render rather than in the constructor so the elevation dialog can have
            // this window as its owner.
            ContentRendered += OnFirstRender;
        }

        /// <summary>
        /// A new accessor is built on every read, so each check sees the current settings values
        /// and nothing is cached.
        /// </summary>
        private AppSettingsAccessor Settings =>
            new AppSettingsAccessor(_viewModel);

        private void SetupTray()
        {
            // Visible is set at once, so the icon shows even when the icon resource below fails to
            // load.
            _tray = new NotifyIcon { Text = "SysSign Inspector Pro", Visible = true };
            // Any failure while loading the icon is swallowed; the tray entry then keeps its text
            // but has no image.
            try
            {
                var icon = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/app.ico"));
                if (icon != null)
                {
                    _tray.Icon = new System.Drawing.Icon(icon.Stream);
                }
            }
            catch { }

            var menu = new ContextMenuStrip();
            // Disabled, so it works only as a title line at the top of the menu.
            var header = new ToolStripMenuItem("SysSign Inspector Pro")
            { Enabled = false };
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open", null, (_, _) => ShowFromTray());
            menu.Items.Add("Start Complete Scan", null, (_, _) =>
            {
                // The window is shown first, so the scan's progress is visible even when the
                // command cannot run and nothing starts.
                ShowFromTray();
                if (_viewModel.StartFullScanCommand.CanExecute(null))
                {
                    _viewModel.StartFullScanCommand.Execute(null);
                }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitApplication());
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, _) => ShowFromTray();
        }

        private void ShowFromTray()
        {
            Show();
            // After Show, the state is reset to Normal so a window that was hidden while minimized
            // comes back at full size.
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            // Topmost toggle pops the window above other windows once.
            Topmost = true;
            Topmost = false;
        }

        private void ExitApplication()
        {
            // Set first so OnWindowClosing lets this close through instead of hiding to the tray.
            App.ExitRequested = true;
            Close();
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            // With the setting off, minimizing behaves as normal and the window stays in the
            // taskbar.
            if (WindowState == WindowState.Minimized && Settings.MinimizeToTray)
            {
                Hide();
            }
        }

        // Closing while "close to notification area" is enabled only hides the
        // window and shows a balloon tip; Exit in the tray menu ends the application.
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (!App.ExitRequested && Settings.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                // ShowFromTray turns this back on when the window is restored.
                ShowInTaskbar = false;
                // The tip asks for 2000 ms; any error from showing it is ignored, so the close is
                // still cancelled.
                try { _tray?.ShowBalloonTip(2000, "SysSign Inspector Pro",
                    "Still running in the notification area. Right-click the icon to exit.", ToolTipIcon.Info); }
                catch { }
                return;
            }

            // On a real close, the network tracker is stopped first, and then the icon is hidden
            // and disposed so it does not stay in the notification area.
            _viewModel.ShutdownNetworkTracker();
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
        }

        // Without elevation, offer to relaunch elevated once the window has been
        // shown; otherwise just note that the view is limited.
        private void OnFirstRender(object? sender, EventArgs e)
        {
            // Unhooked at once, so the elevation prompt appears only on the first render.
            ContentRendered -= OnFirstRender;
            if (MainViewModel.IsElevated())
            {
                return;
            }

            var dialog = new ElevationDialog { Owner = this };
            dialog.ShowDialog();
            // Any result other than Restart or Exit, including closing the dialog, falls to the
            // default case and the app keeps running.
            switch (dialog.Result)
            {
                case ElevationChoice.Restart:
                    TryRestartElevated();
                    break;
                case ElevationChoice.Exit:
                    // Set first so the closing handler does not cancel the shutdown and hide the
                    // window to the tray.
                    App.ExitRequested = true;
                    System.Windows.Application.Current.Shutdown();
                    break;
                default:
                    _viewModel.LogInfo("Continuing with limited visibility - protected process paths may be unavailable.");
                    break;
            }
        }

        private void TryRestartElevated()
        {
            try
            {
                // Tries the process path, then the main module's file name, and throws when both
                // are null; the general catch below logs that case.
                string exe = Environment.ProcessPath
                    ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                    ?? throw new InvalidOperationException("Cannot determine the executable path.");
                (System.Windows.Application.Current as App)?.ReleaseSingleInstanceLock();
                // The "runas" verb needs UseShellExecute and asks the shell to start the program
                // elevated. The single-instance lock is released just before this and retaken in
                // both catch blocks, so this instance holds it again if the launch fails.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                });
                // Reached only when Process.Start did not throw; this instance then exits.
                App.ExitRequested = true;
                System.Windows.Application.Current.Shutdown();
            }
            catch (Win32Exception)
            {
                // UAC cancelled by the user - carry on with limited visibility, single instance again.
                (System.Windows.Application.Current as App)?.RetakeSingleInstanceLock();
                _viewModel.LogInfo("Elevation cancelled - continuing with limited visibility.");
            }
            catch (Exception ex)
            {
                (System.Windows.Application.Current as App)?.RetakeSingleInstanceLock();
                // Covers any other failure, including a missing executable path; the app goes on
                // without elevation.
                _viewModel.LogInfo("Could not restart elevated: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the tray-related settings from the view model.
        /// </summary>
        private readonly struct AppSettingsAccessor
        {
            /// <summary>
            /// Holds a reference to the view model only; each property reads vm.Settings when it is
            /// called.
            /// </summary>
            private readonly MainViewModel vm;
            public AppSettingsAccessor(MainViewModel vm) { this.vm = vm; }
            public bool MinimizeToTray => vm.Settings.MinimizeToTray;
            public bool CloseToTray => vm.Settings.CloseToTray;
        }
    }
}
