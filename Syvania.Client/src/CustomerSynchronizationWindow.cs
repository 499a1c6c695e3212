/*
 * WPF window, built entirely in code, that lists customer synchronization entries from
 * CustomerSynchronizationService in a two-column grid and lets the user run a sync or resolve a
 * conflicting entry. A single _busy flag guards every service call. Run and the resolve handler
 * set it, disable the controls through UpdateButtons and clear it in finally, while Closing and
 * the close button refuse to close while it is set. Each finished action ends with Reload, which
 * rebuilds the rows from EntriesAsync. Failures become localized status text instead of escaping
 * the handler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;

namespace Syvania.Client;

public sealed class CustomerSynchronizationWindow : Window
{
    private readonly CustomerSynchronizationService _service;
    private readonly string _language;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Single selection means SelectedItem is at most one Row, which is what the resolve checks
    /// inspect.
    /// </summary>
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
    private readonly Button _sync = new(), _resolve = new();
    private bool _busy;

    public CustomerSynchronizationWindow(CustomerSynchronizationService service, string language)
    {
        _service = service; _language = language; Title = T("title"); Width = 970; Height = 620; MinWidth = 640; MinHeight = 450;
        // Only the exact codes "ar" and "ar-EG" switch to right-to-left; any other code stays
        // left-to-right.
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = language is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.SetResourceReference(Panel.BackgroundProperty, "AppBackgroundBrush");
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = T("scope"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) });
        top.Children.Add(_status); root.Children.Add(top);
        _grid.Columns.Add(new DataGridTextColumn { Header = CustomerImportText.Get("FullName", language), Binding = new System.Windows.Data.Binding("Name"), MinWidth = 200, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = CustomerImportText.Get("status", language), Binding = new System.Windows.Data.Binding("Status"), MinWidth = 350, Width = new DataGridLength(2, DataGridLengthUnitType.Star), ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap), new Setter(TextBlock.MarginProperty, new Thickness(5)) } } });
        _grid.SizeChanged += (_, _) =>
        {
            // Pixel widths set here replace the star widths above on every resize. A grid 1026
            // wide gives width 1000, name 350 and status 650. A grid 500 wide is clamped to 550,
            // giving name 200 (192.5 raised to the minimum) and status 350.
            var width = Math.Max(550.0, _grid.ActualWidth - 26);
            var name = Math.Max(200.0, width * 0.35);
            _grid.Columns[0].Width = name;
            _grid.Columns[1].Width = Math.Max(350.0, width - name);
        };
        Grid.SetRow(_grid, 1); _grid.Margin = new Thickness(0,12,0,12); root.Children.Add(_grid);
        var actions = new WrapPanel();
        Configure(_sync, "sync"); Configure(_resolve, "resolve");
        var close = new Button(); Configure(close, "close");
        var help = new Button { Content = CustomerImportText.Get("help", language), Margin = new Thickness(0,0,8,8), MinHeight = 38 };
        actions.Children.Add(_sync); actions.Children.Add(_resolve); actions.Children.Add(help); actions.Children.Add(close);
        Grid.SetRow(actions, 2); root.Children.Add(actions); Content = root;
        _sync.Click += async (_, _) => await Run(async () =>
        {
            var summary = await _service.SynchronizeAsync();
            // The summary format takes Uploaded, Downloaded, Pending and Conflicts as placeholders
            // 0 to 3. Error, when set, is itself a text key, translated and appended on a new
            // line.
            _status.Text = string.Format(T("summary"), summary.Uploaded, summary.Downloaded, summary.Pending, summary.Conflicts) + (summary.Error == null ? "" : "\n" + T(summary.Error));
        }); _resolve.Click += async (_, _) =>
        {
            // Mirrors the rule in UpdateButtons: only an entry with a remote version can be
            // resolved. The handler also sets and clears _busy itself, following the same pattern
            // as Run.
            if (_busy || _grid.SelectedItem is not Row { Entry.Remote: not null } row) return;
            _busy = true; UpdateButtons();
            try
            {
                var dialog = new CustomerConflictWindow(row.Entry, language) { Owner = this };
                // Only a dialog result of true resolves the entry. Cancelling still reloads the
                // grid.
                if (dialog.ShowDialog() == true) { await _service.ResolveAsync(row.Entry, dialog.UseLocal); _status.Text = T("resolved"); }
                await Reload();
            }
            catch (Exception exception) { _status.Text = T(exception is CustomerSyncException customer ? customer.Message : "customer_sync_retry"); }
            finally { _busy = false; UpdateButtons(); }
        }; close.Click += (_, _) => { if (!_busy) Close(); }; help.Click += (_, _) => HelpCenterWindow.ShowFor(this, "customer-sync"); _grid.SelectionChanged += (_, _) => UpdateButtons();
        // Loaded runs an empty action through Run, so the first Reload gets the same busy guard
        // and error handling as a sync.
        Closing += (_, e) => { if (_busy) e.Cancel = true; }; Loaded += async (_, _) => await Run(() => Task.CompletedTask);
    }
    private string T(string key) => CustomerSyncText.Get(key, _language);
    private void Configure(Button b, string key) { b.Content = T(key); b.MinHeight = 38; b.Padding = new Thickness(12,6,12,6); b.Margin = new Thickness(0,0,8,8); }
    private void UpdateButtons() { _sync.IsEnabled = !_busy; _resolve.IsEnabled = !_busy && _grid.SelectedItem is Row { Entry.Remote: not null }; _grid.IsEnabled = !_busy; }
    private async Task Run(Func<Task> action)
    {
        // A call made while busy returns at once without running its action, so repeated clicks
        // are dropped, not queued.
        if (_busy) return;
        _busy = true; UpdateButtons();
        // The Message of a CustomerSyncException is used as a text key and passed through T. Any
        // other exception shows the generic retry text.
        try { await action(); await Reload(); } catch (Exception e) { _status.Text = T(e is CustomerSyncException customer ? customer.Message : "customer_sync_retry"); } finally { _busy = false; UpdateButtons(); }
    }
    private async Task Reload()
    {
        // Ordering by a boolean puts false first, so unconfirmed entries come before confirmed
        // ones. Inactive local customers get a translated archived suffix, and the status key is
        // translated for display.
        var rows = await _service.EntriesAsync(); _grid.ItemsSource = rows.OrderBy(x => x.Status == "customer_sync_confirmed").Select(x => new Row(x, x.Name + (x.Local.IsActive ? "" : " · " + T("archived")), T(x.Status))).ToArray();
    }
    /// <summary>
    /// Row keeps the original entry so the resolve handler can hand it back to the service. Name
    /// and Status are the display strings the two columns bind to.
    /// </summary>
    private sealed record Row(CustomerSyncEntry Entry, string Name, string Status);
}
