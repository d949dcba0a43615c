using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DreamLauncher.Models;
using DreamLauncher.ViewModels;

namespace DreamLauncher;

public partial class MainWindow
{
    private readonly MainViewModel _viewModel = new();

    // Carries the shift applied when the tray menu opened (see TrayMenu_Opened).
    private double _trayMenuShift;

    // Tick count when the settings popup closed, used to ignore a Checked event
    // that immediately follows it and would otherwise reopen the popup.
    private long _settingsPopupClosedAt = -1000000L;

    public MainWindow()
    {
        InitializeComponent();

        // Cap the launch height to the work area so the window never extends past the screen
        // on small or scaled displays.
        var workAreaHeight = SystemParameters.WorkArea.Height;
        if (Height > workAreaHeight)
        {
            // Keeps a 16px margin below the work area but never goes under MinHeight, so on a very
            // short screen the window can still overflow. A 700px work area gives a 684px window.
            Height = Math.Max(MinHeight, workAreaHeight - 16);
        }

        DataContext = _viewModel;
        // Set explicitly; the tray icon gets the same view model as the window.
        TrayIcon.DataContext = _viewModel;

        // Horizontal offset must be the full target width: a PopupPrimaryAxis.None
        // placement ignores HorizontalOffset, leaving the popup stuck to its target's left.
        SettingsPopup.CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
            new[]
            {
                new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, targetSize.Height),
                    PopupPrimaryAxis.Horizontal)
            };

        App.ApplyTheme(_viewModel.Theme);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        Loaded += async (_, _) =>
        {
            try
            {
                await _viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
                // The handler is async void, so an exception escaping it would reach the
                // dispatcher; it is logged here instead.
                App.LogCrash(ex);
            }
        };

        Closed += (_, _) =>
        {
            try
            {
                _viewModel.Shutdown();
            }
            catch (Exception ex)
            {
                App.LogCrash(ex);
            }
            finally
            {
                // In finally so the tray icon is disposed even when Shutdown throws.
                TrayIcon.Dispose();
            }
        };
    }

    private void SettingsPopup_Closed(object? sender, EventArgs e)
    {
        // Read by SettingsButton_Checked; a check within 250 ticks of this is undone.
        _settingsPopupClosedAt = Environment.TickCount64;
    }

    private void SettingsButton_Checked(object sender, RoutedEventArgs e)
    {
        // Ignore a spurious check from the button overlap that immediately follows
        // a popup closing on its own.
        if (Environment.TickCount64 - _settingsPopupClosedAt < 250)
        {
            SettingsButton.IsChecked = false;
        }
    }

    // With minimize-to-tray enabled, the title-bar minimize minimizes to the tray.
    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _viewModel.MinimizeToTray)
        {
            Hide();
        }
    }

    private void TrayIcon_TrayLeftMouseUp(object sender, RoutedEventArgs e)
    {
        if (_viewModel.LeftClickLaunches && _viewModel.CanTrayLaunch)
        {
            // The tray click bypasses any bound button, so the command's CanExecute is checked
            // here.
            if (_viewModel.PrimaryActionCommand.CanExecute(null))
            {
                _viewModel.PrimaryActionCommand.Execute(null);
            }
        }
        else
        {
            BringToForeground();
        }
    }

    private void TrayRestore_Click(object sender, RoutedEventArgs e) => BringToForeground();

    // System.Windows.Controls.ContextMenu is LTR-sticky: its Placement has no RTL-mirrored
    // variant, so in an RTL layout the menu stays left-aligned with the icon and extends
    // rightwards off-screen. HorizontalOffset is not flow-mirrored, so shift the menu one
    // full width to the left while it is open; "-8" restores the original 8px margin.
    private void TrayMenu_Opened(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)sender;
        menu.UpdateLayout(); // ActualWidth must be measured first
        // For a 200px-wide menu the offset moves left by 192.
        _trayMenuShift = menu.ActualWidth - 8;
        menu.HorizontalOffset -= _trayMenuShift;
    }

    private void TrayMenu_Closed(object sender, RoutedEventArgs e)
    {
        ((ContextMenu)sender).HorizontalOffset += _trayMenuShift;
        // Cleared so a repeated Closed cannot shift the menu back a second time.
        _trayMenuShift = 0;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Theme))
        {
            App.ApplyTheme(_viewModel.Theme);
        }

        // A minimized window still counts as hidden even though IsVisible stays true.
        var hidden = !IsVisible || WindowState == WindowState.Minimized;
        if (e.PropertyName == nameof(MainViewModel.LaunchError))
        {
            if (hidden && _viewModel.HasLaunchError)
            {
                BringToForeground();
            }

            // A LaunchError change never falls through to the State check.
            return;
        }

        if (e.PropertyName != nameof(MainViewModel.State))
        {
            return;
        }

        // Pull the window forward only when the user is likely not watching it: when hidden,
        // and the state needs the user's attention (Ready, Error, or any of the repair states).
        if (hidden && StateNeedsAttention(_viewModel.State))
        {
            BringToForeground();
        }
    }

    private static bool StateNeedsAttention(LauncherState state)
    {
        return state switch
        {
            LauncherState.ReadyToPlay or LauncherState.Error
                or LauncherState.PromptRepair or LauncherState.Repairing or LauncherState.AutoRepairing
                => true,
            _ => false
        };
    }

    public void BringToForeground()
    {
        Show();
        // A window hidden while minimized comes back minimized after Show, so its state is reset
        // to Normal before Activate.
        WindowState = WindowState.Normal;
        Activate();

        // Briefly topmost so the window surfaces above other applications (Windows 11
        // restricts bringing a background window to the front otherwise).
        Topmost = true;
        Topmost = false;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if ((bool)args.NewValue)
        {
            _viewModel.ResumeBackgroundPolling();
        }
        else
        {
            // Polling pauses whenever the window is hidden, including when it is in the tray.
            _viewModel.PauseBackgroundPolling();
        }
    }
}
