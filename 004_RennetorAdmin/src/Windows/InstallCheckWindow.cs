/*
 * Shows a matrix of client apps against the online PCs passed in, marking whether each app is
 * installed on each PC. The constructor builds the UI, subscribes to two AdminService events and
 * requests the app list. OnAppsReceived filters the apps and rebuilds the table on the UI thread.
 * RunCheck marks every cell as pending and sends one verify request per PC. OnResultReceived fills
 * in that PC's column and counts down _pending. The table, the app list and the counter are shared
 * across these handlers, and the subscriptions and toast muting last only until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Rennetor.Admin.Services;
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows;

/// <summary>
/// "Check installed applications" window — a small matrix of apps × online PCs
/// showing whether each app is installed on each PC.
///
/// Uses the admin's client-app list (which carries exe + alt exe paths) and asks
/// every online PC to verify them, then fills in the table as each result arrives.
/// </summary>
public class InstallCheckWindow : Window
{
    private readonly AdminService _svc;
    /// <summary>
    /// Snapshot of the PCs passed to the constructor, so PCs that come online later never get a
    /// column.
    /// </summary>
    private readonly List<ComputerTileViewModel> _computers;

    /// <summary>
    /// Stays null until the first app list arrives, and RunCheck and OnResultReceived return early
    /// while it is null.
    /// </summary>
    private DataTable? _dt;
    private DataGrid _grid = null!;
    private TextBlock _statusLabel = null!;
    /// <summary>
    /// Number of PCs that have not answered yet. RunCheck resets it to the PC count, and each
    /// result lowers it by one.
    /// </summary>
    private int _pending;
    private List<ClientApp> _apps = new(); // updated by OnAppsReceived

    public InstallCheckWindow(AdminService svc, IEnumerable<ComputerTileViewModel> onlineComputers)
    {
        _svc = svc;
        // ToList copies the sequence once, so later changes to the source collection do not change
        // the columns.
        _computers = onlineComputers.ToList();

        Title = "Check installed applications";
        Width = 920;
        Height = 560;
        MinWidth = 640;
        MinHeight = 400;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Prefers the active window other than this one, then the loaded main window; if neither
        // exists the window has no owner.
        Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this)
             ?? (Application.Current?.MainWindow is { IsLoaded: true } mw && mw != this ? mw : null);

        Content = BuildUi();

        // Toasts stay muted only while this window is open. The Closed handler undoes the mute and
        // detaches both handlers, so the service stops calling into a closed window.
        _svc.MuteSuccessToasts = true;
        _svc.ClientAppListReceived += OnAppsReceived;
        _svc.VerifyInstallationsResultReceived += OnResultReceived;
        Closed += (_, _) =>
        {
            _svc.MuteSuccessToasts = false;
            _svc.ClientAppListReceived -= OnAppsReceived;
            _svc.VerifyInstallationsResultReceived -= OnResultReceived;
        };

        // Must come after BuildUi, because _statusLabel is only created inside BuildLeftPanel.
        _statusLabel.Text = "Loading apps…";
        // Not awaited; the list comes back through ClientAppListReceived, which leads to
        // OnAppsReceived and then RebuildTable.
        _svc.GetAppsAsync();
    }

    // ── UI ───────────────────────────────────────────────────────────

    private UIElement BuildUi()
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(22, 20, 42)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
            BorderThickness = new Thickness(1)
        };
        // With WindowStyle.None there is no system title bar, so dragging anywhere on the border
        // moves the window.
        border.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        border.Child = root;

        var titleBar = BuildTitleBar();
        root.Children.Add(titleBar); Grid.SetRow(titleBar, 0);

        var content = new Grid();
        // The left panel is fixed at 190 pixels and the grid takes the remaining width.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(content); Grid.SetRow(content, 1);

        var left = BuildLeftPanel();
        content.Children.Add(left); Grid.SetColumn(left, 0);

        // Shares column 1 with the grid wrapper and is left-aligned, so it draws a 1-pixel line
        // along that column's left edge.
        var vDivider = new Border
        {
            Width = 1,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromRgb(42, 39, 72))
        };
        content.Children.Add(vDivider); Grid.SetColumn(vDivider, 1);

        // Kept in a field because RebuildTable replaces its columns and items source later.
        _grid = BuildDataGrid();
        var gridWrapper = new Border { Padding = new Thickness(12, 10, 12, 12), Child = _grid };
        content.Children.Add(gridWrapper); Grid.SetColumn(gridWrapper, 1);

        return border;
    }

    private UIElement BuildTitleBar()
    {
        var bar = new Grid { Height = 44 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            Text = "Check installed applications",
            Foreground = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
            FontSize = 14, FontWeight = FontWeights.Bold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            FontFamily = Application.Current?.TryFindResource("FontDisplay") as FontFamily
                      ?? new FontFamily("Segoe UI")
        };
        bar.Children.Add(titleText);
        Grid.SetColumn(titleText, 0);

        var closeBtn = new System.Windows.Controls.Button
        {
            Content = "✕", Width = 36, Height = 36,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(Color.FromRgb(119, 116, 153)),
            FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Closing the window raises Closed, which runs the cleanup set up in the constructor.
        closeBtn.Click += (_, _) => Close();
        bar.Children.Add(closeBtn);
        Grid.SetColumn(closeBtn, 1);

        return bar;
    }

    private UIElement BuildLeftPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(16, 16, 16, 16) };

        panel.Children.Add(new TextBlock
        {
            Text = "Search type:",
            Foreground = new SolidColorBrush(Color.FromRgb(162, 159, 189)),
            FontSize = 12, Margin = new Thickness(0, 0, 0, 4)
        });

        var combo = new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 16),
            Background = new SolidColorBrush(Color.FromRgb(15, 14, 26)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 36, 56)),
            Height = 30
        };
        combo.Items.Add(new ComboBoxItem { Content = "Executable", IsSelected = true, Foreground = Brushes.White });
        panel.Children.Add(combo);

        var checkBtn = MakeButton("Check", "#7C5CFF", "#FFFFFF");
        checkBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        checkBtn.Margin = new Thickness(0, 0, 0, 12);
        // RunCheck does nothing until the table has been built with at least one app.
        checkBtn.Click += (_, _) => RunCheck();
        panel.Children.Add(checkBtn);

        _statusLabel = new TextBlock
        {
            Text = "",
            Foreground = new SolidColorBrush(Color.FromRgb(119, 116, 153)),
            FontSize = 11, TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_statusLabel);

        return panel;
    }

    private static DataGrid BuildDataGrid()
    {
        var g = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowBackground = new SolidColorBrush(Color.FromRgb(22, 20, 42)),
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(15, 14, 26))
        };

        var headerStyle = new Style(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(10, 9, 18))));
        headerStyle.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(162, 159, 189))));
        headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 6, 8, 6)));
        headerStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
        g.ColumnHeaderStyle = headerStyle;

        var cellStyle = new Style(typeof(DataGridCell));
        cellStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        cellStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(6, 4, 6, 4)));
        // A null focus visual removes the dotted focus rectangle from clicked cells.
        cellStyle.Setters.Add(new Setter(FocusVisualStyleProperty, null));
        g.CellStyle = cellStyle;

        var rowStyle = new Style(typeof(DataGridRow));
        rowStyle.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
        rowStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        g.RowStyle = rowStyle;

        return g;
    }

    // ── Data ─────────────────────────────────────────────────────────

    private void OnAppsReceived(List<ClientApp> apps)
    {
        // Apps without an exe path are dropped because there is nothing to verify, and the rest
        // are sorted by Name to set the row order.
        _apps = apps
            .Where(a => !string.IsNullOrWhiteSpace(a.ExePath))
            .OrderBy(a => a.Name)
            .ToList();
        // Invoke runs the rebuild on the UI thread and blocks the caller until it finishes,
        // because the grid and the label are UI objects.
        Dispatcher.Invoke(RebuildTable);
    }

    private void RebuildTable()
    {
        // A new table is built on every app-list event, so results from any earlier check are
        // discarded.
        _dt = new DataTable();
        _dt.Columns.Add("Application", typeof(string));
        // Each PC's Name is the column key, so DataTable needs the names to be unique and
        // different from "Application"; a clash makes Columns.Add throw.
        foreach (var c in _computers)
            _dt.Columns.Add(c.Name, typeof(string));

        foreach (var app in _apps)
        {
            var row = _dt.NewRow();
            row["Application"] = app.Name;
            // "—" marks a cell as not yet checked, and the converter draws it in the same colour
            // as a missing app.
            foreach (var c in _computers) row[c.Name] = "—";
            _dt.Rows.Add(row);
        }

        // AutoGenerateColumns is false, so the columns are rebuilt by hand to match the new table.
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Application",
            Binding = new System.Windows.Data.Binding("Application"),
            Width = new DataGridLength(200),
            ElementStyle = new Style(typeof(TextBlock))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, Brushes.White) }
            }
        });

        foreach (var c in _computers)
        {
            var columnKey = c.Name;
            var dt = new DataTemplate();
            var tb = new FrameworkElementFactory(typeof(TextBlock));
            // The binding path is the DataTable column name, which each DataRowView exposes as a
            // property.
            tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(columnKey));
            tb.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            tb.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // Foreground binds to the same cell value through the converter, so the text colour
            // follows the status string.
            tb.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(columnKey)
            {
                Converter = StatusBrushConverter.Instance
            });
            dt.VisualTree = tb;

            // Star width shares the leftover space evenly across PC columns, with each column at
            // least 60 pixels wide.
            _grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = columnKey,
                CellTemplate = dt,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 60
            });
        }

        // Binding to DefaultView lets later cell writes in RunCheck and OnResultReceived update
        // the grid without rebinding.
        _grid.ItemsSource = _dt.DefaultView;
        _statusLabel.Text = _apps.Count == 0
            ? "No apps with exe paths configured."
            : $"{_apps.Count} apps loaded. Click Check.";
    }

    private void RunCheck()
    {
        // Returns silently before the app list has loaded or when no app has an exe path.
        if (_dt == null || _apps.Count == 0) return;
        if (_computers.Count == 0)
        {
            _statusLabel.Text = "No online PCs.";
            return;
        }

        // Sets every cell to "…", which the converter shows in the waiting colour until that PC
        // replies.
        foreach (DataRow row in _dt.Rows)
            foreach (var c in _computers)
                row[c.Name] = "…";

        // Resets to the full PC count on every run, whatever replies are still outstanding.
        _pending = _computers.Count;
        _statusLabel.Text = $"Checking {_pending} PC(s)…";

        // Each app becomes an anonymous object with name, primary and alts properties, cast to
        // object so the list can be passed as a List<object>.
        var entries = _apps
            .Select(a => new
            {
                name = a.Name,
                primary = a.ExePath,
                alts = a.AltExePaths
            })
            .Cast<object>()
            .ToList();

        // Sends one request per PC without awaiting; each reply arrives separately through
        // VerifyInstallationsResultReceived.
        foreach (var c in _computers)
        {
            _svc.SendVerifyInstallationsAsync(c.Number, entries);
        }
    }

    /// <summary>
    /// Results are keyed by app name and matched against each row's Application cell. For example,
    /// {"Chrome": true, "Zip": false} sets Chrome to "ok" and Zip to "—", and any app missing from
    /// the dictionary keeps "…".
    /// </summary>
    private void OnResultReceived(int pcNumber, Dictionary<string, bool> results)
    {
        Dispatcher.Invoke(() =>
        {
            if (_dt == null) return;
            var computer = _computers.FirstOrDefault(c => c.Number == pcNumber);
            // Ignores replies from PCs outside the snapshot, and replies for a column that is not
            // in the current table.
            if (computer == null || !_dt.Columns.Contains(computer.Name)) return;

            var col = computer.Name;
            foreach (DataRow row in _dt.Rows)
            {
                // The Application column is typed string and set from app.Name in RebuildTable, so
                // this cast matches what was stored.
                var appName = (string)row["Application"];
                if (results.TryGetValue(appName, out bool ok))
                    row[col] = ok ? "ok" : "—";
            }

            // Math.Max keeps the counter at zero if more replies arrive than were counted, so the
            // label ends on "Done" rather than a negative number.
            _pending = Math.Max(0, _pending - 1);
            _statusLabel.Text = _pending > 0
                ? $"Waiting for {_pending} PC(s)…"
                : "Done";
        });
    }

    // ── Button style ─────────────────────────────────────────────────

    private static System.Windows.Controls.Button MakeButton(string text, string bg, string fg)
    {
        // BrushConverter parses hex strings such as "#7C5CFF" into brushes.
        var btn = new System.Windows.Controls.Button
        {
            Content = text,
            MinWidth = 80, Padding = new Thickness(16, 8, 16, 8),
            BorderThickness = new Thickness(0), FontSize = 13, FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(bg)!,
            Foreground = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fg)!
        };

        // The custom template drops the default button chrome, so the Background colour shows
        // through with 8-pixel rounded corners.
        var tmpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        // Background and Padding are bound to the templated button, so values set on the button
        // later, such as the Margin tweaks on Check, still apply to the rendered border.
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(System.Windows.Controls.Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
        var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(content);
        tmpl.VisualTree = border;
        btn.Template = tmpl;
        return btn;
    }

    // ── Status → brush converter ─────────────────────────────────────

    private sealed class StatusBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Shared single instance with no per-call state, used by every PC column's foreground
        /// binding.
        /// </summary>
        public static readonly StatusBrushConverter Instance = new();

        /// <summary>
        /// Static brushes are created once and reused by every cell.
        /// </summary>
        private static readonly SolidColorBrush _ok = new(Color.FromRgb(43, 224, 139));
        private static readonly SolidColorBrush _miss = new(Color.FromRgb(85, 80, 112));
        private static readonly SolidColorBrush _wait = new(Color.FromRgb(162, 159, 189));

        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
        {
            // "ok" is drawn in green and "…" in the waiting colour. "—", null (through
            // v?.ToString()) and any other value fall to _miss.
            return v?.ToString() switch
            {
                "ok" => _ok,
                "…" => _wait,
                _ => _miss
            };
        }

        /// <summary>
        /// Only one-way conversion is used, since the grid is read-only and never writes a brush
        /// back into a cell.
        /// </summary>
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}
