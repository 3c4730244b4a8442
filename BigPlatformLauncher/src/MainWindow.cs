/*
 * Builds the management window entirely in code: a program grid, a route grid, a row of buttons
 * and two text lines for status and messages. A one-second timer replaces both grids' rows with
 * fresh snapshots from the controller and keeps the selected row by its id. Each button either
 * passes the selected row's id to a controller task or calls the controller directly. A
 * Ctrl+Alt+F11 hotkey, registered once the window has a handle, reveals the window through a
 * message hook. A user close is turned into Hide, so the timer and the hotkey are released only
 * after CloseForExit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using BigPlatformLauncher.Interop;
using BigPlatformLauncher.Models;
using BigPlatformLauncher.Services;

namespace BigPlatformLauncher
{
    /// <summary>
    /// The management window. The controller calls it from pipe, pool and process-exit threads,
    /// so ShowManagement and SetStatus marshal to the dispatcher themselves; closing by the user
    /// only hides it, and Ctrl+Alt+F11 brings it back.
    /// </summary>
    public sealed class MainWindow : Window
    {
        /// <summary>
        /// Identifies this registration in RegisterHotKey, in UnregisterHotKey and in WindowHook's
        /// check of the message's wParam.
        /// </summary>
        private const int HotKeyId = 0x4B31;
        private const uint VirtualKeyF11 = 0x7A;
        private readonly LauncherController _controller;
        private readonly DataGrid _programGrid;
        private readonly DataGrid _routeGrid;
        private readonly TextBlock _statusText;
        private readonly TextBlock _messageText;
        private readonly DispatcherTimer _refreshTimer;
        private HwndSource _hwndSource;
        /// <summary>
        /// Only CloseForExit sets this; OnClosing reads it to decide between hiding the window and
        /// letting the close go through.
        /// </summary>
        private bool _closingForExit;

        public MainWindow(LauncherController controller)
        {
            _controller = controller;
            Title = "平台启动器管理";
            Width = 960;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The arguments alternate header and bound property, so "名称", "DisplayName" becomes a
            // column headed 名称 bound to DisplayName; the list must have an even length because
            // CreateGrid reads index + 1.
            _programGrid = CreateGrid(
                "名称", "DisplayName", "状态", "State", "进程", "ProcessId", "路径", "ExecutablePath", "最近错误", "LastError");
            _routeGrid = CreateGrid(
                "名称", "DisplayName", "来源", "Source", "目标", "Target", "来源处理", "SourceAction", "超时（秒）", "TimeoutSeconds");

            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            // Each of these three buttons hands the selected program's id to a controller method,
            // and RunForProgram only sets the status line when no program is selected.
            AddButton(buttons, "启动/激活", () => RunForProgram(_controller.ActivateOrStartApplicationAsync));
            AddButton(buttons, "重新启动", () => RunForProgram(_controller.RestartApplicationAsync));
            AddButton(buttons, "强制关闭", () => RunForProgram(_controller.StopApplicationAsync));
            // SelectedItem is read inside the lambda, so the route that counts is the one selected
            // at click time, not when the button was built.
            AddButton(buttons, "执行切换", () => RunForSelected(
                (_routeGrid.SelectedItem as RouteStatusRow)?.Id,
                "请先选择一条切换规则",
                _controller.ExecuteRouteFromManagementAsync));
            AddButton(buttons, "重新加载配置", () =>
            {
                _controller.ReloadConfiguration();
                // Refreshing right after the reload shows the new configuration at once instead of
                // at the next timer tick.
                RefreshRows();
            });
            AddButton(buttons, "打开配置文件", () => OpenWithShell(_controller.ConfigPath));
            AddButton(buttons, "打开日志目录", () =>
            {
                // FileLogger creates the folder only on its first write, so creating it here lets
                // the shell open it even before anything has been logged.
                Directory.CreateDirectory(_controller.LogDirectory);
                OpenWithShell(_controller.LogDirectory);
            });
            AddButton(buttons, "退出启动器", _controller.ExitLauncher);

            _statusText = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
            _messageText = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };

            var root = new DockPanel { Margin = new Thickness(12) };
            var bottom = new StackPanel();
            bottom.Children.Add(buttons);
            bottom.Children.Add(_statusText);
            bottom.Children.Add(_messageText);
            // The bottom panel is docked and added first, so the tables grid, added last, fills
            // the space that remains.
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            var tables = new Grid();
            tables.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The program grid's 3 star and the route grid's 2 star share the height left after
            // the two auto label rows, giving them 3/5 and 2/5 of it.
            tables.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            tables.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tables.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            AddToRow(tables, new TextBlock { Text = "程序" }, 0);
            AddToRow(tables, _programGrid, 1);
            AddToRow(tables, new TextBlock { Text = "切换规则", Margin = new Thickness(0, 8, 0, 0) }, 2);
            AddToRow(tables, _routeGrid, 3);
            root.Children.Add(tables);
            Content = root;

            // A DispatcherTimer ticks on the window's dispatcher, so RefreshRows touches the grids
            // on the UI thread; the direct call below fills them before the first tick.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _refreshTimer.Tick += (sender, args) => RefreshRows();
            _refreshTimer.Start();
            RefreshRows();
        }

        public void ShowManagement(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the call and returns without waiting, so a calling thread is
                // never blocked by the UI.
                Dispatcher.BeginInvoke(new Action(() => ShowManagement(message)));
                return;
            }

            _messageText.Text = message;
            Reveal();
        }

        public void SetStatus(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetStatus(message)));
                return;
            }

            _statusText.Text = message;
        }

        public void CloseForExit()
        {
            // The flag must be set before Close, because Close raises OnClosing synchronously.
            _closingForExit = true;
            Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from OnSourceInitialized onward, so the hook and the
            // hotkey can't be set up in the constructor.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            _hwndSource = HwndSource.FromHwnd(handle);
            _hwndSource.AddHook(WindowHook);
            // F10 belongs to the switch panel.
            NativeMethods.RegisterHotKey(handle, HotKeyId, NativeMethods.ModControl | NativeMethods.ModAlt, VirtualKeyF11);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_closingForExit)
            {
                // The cancelled close keeps the window object alive, and the timer keeps
                // refreshing while it is hidden.
                e.Cancel = true;
                Hide();
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer keeps ticks from running against a closed window; the hotkey is
            // unregistered only if OnSourceInitialized got as far as the source.
            _refreshTimer.Stop();
            if (_hwndSource != null)
            {
                NativeMethods.UnregisterHotKey(_hwndSource.Handle, HotKeyId);
                _hwndSource.RemoveHook(WindowHook);
            }

            base.OnClosed(e);
        }

        private IntPtr WindowHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_HOTKEY carries the registration id in wParam; every other message passes through
            // with handled left false.
            if (message == NativeMethods.WmHotKey && wParam.ToInt32() == HotKeyId)
            {
                Reveal();
                handled = true;
            }

            return IntPtr.Zero;
        }

        private void Reveal()
        {
            Show();
            // Show alone leaves a minimized window minimized, so the state is restored before
            // Activate.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        }

        /// <summary>
        /// The rows are rebuilt every second; the selection is carried over by id.
        /// </summary>
        private void RefreshRows()
        {
            // A failure in a timer tick is caught and shown on the status line, so it doesn't
            // reach the dispatcher as an unhandled exception.
            try
            {
                RefreshGrid(_programGrid, _controller.GetProgramRows(), row => row.Id);
                RefreshGrid(_routeGrid, _controller.GetRouteRows(), row => row.Id);
            }
            catch (Exception exception)
            {
                SetStatus("刷新失败：" + exception.Message);
            }
        }

        private static void RefreshGrid<T>(DataGrid grid, IList<T> rows, Func<T, string> idOf) where T : class
        {
            // If "a" is selected before a refresh, the new row whose id is "a" gets selected; if
            // that row is gone or nothing was selected, FirstOrDefault yields null and the
            // selection is cleared. The ids are compared with ==, which is ordinal and
            // case-sensitive.
            var selected = grid.SelectedItem as T;
            string selectedId = selected == null ? null : idOf(selected);
            grid.ItemsSource = rows;
            grid.SelectedItem = rows.FirstOrDefault(row => selectedId != null && idOf(row) == selectedId);
        }

        private void RunForProgram(Func<string, Task> action)
        {
            RunForSelected((_programGrid.SelectedItem as ProgramStatusRow)?.Id, "请先选择一个程序", action);
        }

        /// <summary>
        /// Without a selected row only the status line speaks; a failure the controller did not
        /// report itself is shown instead of ending the launcher from an async handler.
        /// </summary>
        private async void RunForSelected(string selectedId, string nothingSelected, Func<string, Task> action)
        {
            // The action is never called without an id.
            if (selectedId == null)
            {
                SetStatus(nothingSelected);
                return;
            }

            try
            {
                await action(selectedId);
            }
            catch (Exception exception)
            {
                ShowManagement("操作失败：" + exception.Message);
            }
        }

        private void OpenWithShell(string path)
        {
            try
            {
                // With UseShellExecute the path opens in its associated program, and a folder
                // opens in Explorer.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                ShowManagement("无法打开 " + path + "：" + exception.Message);
            }
        }

        /// <summary>
        /// Takes header and property name in pairs; the grid is read-only and selects whole rows.
        /// </summary>
        private static DataGrid CreateGrid(params string[] headersAndProperties)
        {
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                CanUserAddRows = false
            };
            // Each step of 2 reads one header and its property name.
            for (int index = 0; index < headersAndProperties.Length; index += 2)
            {
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = headersAndProperties[index],
                    Binding = new Binding(headersAndProperties[index + 1])
                });
            }

            return grid;
        }

        private static void AddButton(Panel panel, string text, Action click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            button.Click += (sender, args) => click();
            panel.Children.Add(button);
        }

        private static void AddToRow(Grid grid, UIElement element, int row)
        {
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }
    }
}
