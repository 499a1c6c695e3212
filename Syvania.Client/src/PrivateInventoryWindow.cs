/*
 * Shows projects for private inventory synchronization in a WPF window, and lets the user sync,
 * enable a local-only project, or resolve a conflicting entry. Each command goes through Run,
 * which sets the shared busy flag, awaits the action, then reloads the grid from the service's
 * enabled entries and local projects, merged and sorted by name. Buttons recomputes the command
 * states from the busy flag, the write-permission callback and the selected row. It is called when
 * Run starts and ends, and on each selection change. The window refuses to close while busy.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

public sealed class PrivateInventoryWindow : Window
{
    /// <summary>
    /// A null Entry marks a local project that is not enabled yet. An Entry whose Remote is set is
    /// one that can be resolved.
    /// </summary>
    private sealed record Row(Guid Id, string Name, string Status, PrivateInventoryEntry? Entry);

    private readonly PrivateInventorySynchronizationService _service;
    /// <summary>
    /// Called on every refresh and click rather than cached, so a change in permission shows up at
    /// the next check.
    /// </summary>
    private readonly Func<bool> _canWrite;
    private readonly string _language;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single
    };
    private readonly Button _sync = new(), _enable = new(), _resolve = new();
    private bool _busy;

    public PrivateInventoryWindow(PrivateInventorySynchronizationService service, Func<bool> canWrite, string language)
    {
        _service = service;
        _canWrite = canWrite;
        _language = language;
        Title = T("title");
        Width = 990;
        Height = 650;
        MinWidth = 600;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Only the exact tags "ar" and "ar-EG" switch the layout to right-to-left.
        FlowDirection = language is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");

        var root = new Grid { Margin = new Thickness(16) };
        root.SetResourceReference(Panel.BackgroundProperty, "AppBackgroundBrush");
        root.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var description = new StackPanel();
        description.Children.Add(new TextBlock { Text = T("scope"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        description.Children.Add(new TextBlock { Text = T("limits"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        description.Children.Add(_status);
        root.Children.Add(description);

        _grid.Columns.Add(Column(T("name"), "Name", 1));
        _grid.Columns.Add(Column(T("status"), "Status", 2));
        _grid.SizeChanged += (_, _) =>
        {
            // Reserves 26 pixels and floors the usable width at 300, then splits it 35/65 with
            // each column at least 150. A grid 1026 wide gives columns of 350 and 650. A grid 200
            // wide gives 300, so the columns are 150 (raised from 105) and 195.
            var width = Math.Max(300, _grid.ActualWidth - 26);
            _grid.Columns[0].Width = Math.Max(150, width * .35);
            _grid.Columns[1].Width = Math.Max(150, width * .65);
        };
        Grid.SetRow(_grid, 1);
        _grid.Margin = new Thickness(0, 12, 0, 12);
        root.Children.Add(_grid);

        var commands = new WrapPanel();
        Configure(_sync, "sync");
        Configure(_enable, "enable");
        Configure(_resolve, "resolve");
        var help = new Button();
        Configure(help, "help");
        var close = new Button();
        Configure(close, "close");
        foreach (var button in new[] { _sync, _enable, _resolve, help, close })
            commands.Children.Add(button);
        Grid.SetRow(commands, 2);
        root.Children.Add(commands);
        Content = root;

        _sync.Click += async (_, _) =>
        {
            await Run(async () =>
            {
                var summary = await _service.SynchronizeAsync();
                // The summary text takes four arguments: uploaded, downloaded, pending and
                // conflicts. Error, when present, is itself a text key, and its translation goes
                // on a new line.
                _status.Text = string.Format(T("summary"), summary.Uploaded, summary.Downloaded, summary.Pending, summary.Conflicts)
                    + (summary.Error == null ? "" : "\n" + T(summary.Error));
            });
        };
        _enable.Click += async (_, _) =>
        {
            await Run(async () =>
            {
                // The pattern repeats the Buttons checks at click time and also requires the user
                // to confirm. If the user declines, Run still reloads the grid.
                if (_grid.SelectedItem is Row { Entry: null } row && _canWrite() && MessageBox.Show(this, row.Name + "\n\n" + T("enableConfirm"), T("title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    await _service.EnableAsync(row.Id);
                    _status.Text = T("private_inventory_pending");
                }
            });
        };
        _resolve.Click += async (_, _) =>
        {
            await Run(async () =>
            {
                if (_grid.SelectedItem is Row { Entry.Remote: not null } row)
                {
                    // The Entry.Remote pattern already proved Entry non-null. ResolveAsync runs
                    // only if the dialog returns true, and UseLocal picks which side is kept.
                    var dialog = new PrivateInventoryConflictWindow(row.Entry!, _canWrite(), language) { Owner = this };
                    if (dialog.ShowDialog() == true)
                    {
                        await _service.ResolveAsync(row.Entry!, dialog.UseLocal);
                        _status.Text = T("resolved");
                    }
                }
            });
        };
        help.Click += (_, _) => HelpCenterWindow.ShowFor(this, "private-inventory", false);
        close.Click += (_, _) => { if (!_busy) Close(); };
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
        _grid.SelectionChanged += (_, _) => Buttons();
        // The empty action exists only so that Run performs the first grid load and button
        // refresh.
        Loaded += async (_, _) => await Run(() => Task.CompletedTask);
    }

    /// <summary>
    /// Star widths apply until the grid's SizeChanged handler replaces them with pixel widths.
    /// </summary>
    internal static DataGridTextColumn Column(string label, string path, int weight) => new()
    {
        Header = label,
        Binding = new Binding(path),
        MinWidth = 150,
        Width = new DataGridLength(weight, DataGridLengthUnitType.Star),
        ElementStyle = new Style(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(FrameworkElement.MarginProperty, new Thickness(5))
            }
        }
    };

    private string T(string key) => PrivateInventoryText.Get(key, _language);
    private void Configure(Button b, string key) { b.Content = T(key); b.MinHeight = 38; b.Padding = new Thickness(12, 6, 12, 6); b.Margin = new Thickness(0, 0, 8, 8); }

    private void Buttons()
    {
        _sync.IsEnabled = !_busy;
        _grid.IsEnabled = !_busy;
        // Without write permission the enable button is hidden, not just disabled.
        _enable.Visibility = _canWrite() ? Visibility.Visible : Visibility.Collapsed;
        _enable.IsEnabled = !_busy && _canWrite() && _grid.SelectedItem is Row { Entry: null };
        _resolve.IsEnabled = !_busy && _grid.SelectedItem is Row { Entry.Remote: not null };
    }

    private async Task Run(Func<Task> action)
    {
        // A call made while another is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        Buttons();
        try
        {
            await action();
            var enabled = await _service.EntriesAsync();
            var local = await _service.LocalProjectsAsync();
            // Local projects arrive as tuples of id and name, have no Entry and get the
            // "localOnly" status. Entry statuses are translated as text keys.
            _grid.ItemsSource = enabled.Select(e => new Row(e.Id, e.Name, T(e.Status), e))
                .Concat(local.Select(p => new Row(p.Item1, p.Item2, T("localOnly"), null)))
                .OrderBy(r => r.Name).ToArray();
        }
        catch (Exception exception)
        {
            // The message of a PrivateInventoryException is used as a text key. Any other
            // exception shows the generic retry text. If the failure happens before the reload,
            // the grid keeps its previous rows.
            _status.Text = T(exception is PrivateInventoryException ? exception.Message : "private_inventory_retry");
        }
        finally
        {
            // Runs even after a failure, so the controls are re-enabled.
            _busy = false;
            Buttons();
        }
    }
}
