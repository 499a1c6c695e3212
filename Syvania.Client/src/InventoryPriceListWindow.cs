/*
 * Shows one project's inventory and price list in a grid, lets anyone who opens it filter, preview
 * and export it, and lets managers edit draft prices and plans and publish them. LoadAsync fetches
 * the server snapshot and Show rebuilds _drafts, which becomes the grid's items source; Filter
 * then sets a predicate on the grid's default collection view, which both the grid and ExportAsync
 * read. Edits live only in the InventoryDraft objects until PublishAsync sends the changed ones
 * and shows the server's answer in their place. HasDrafts and Selection commit the grid's pending
 * edit first, so a price still being typed counts.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Syvania.Client.Infrastructure;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
namespace Syvania.Client;

/// <summary>
/// "Bestand und Preisliste" of one project: the server's snapshot as InventoryDrafts. Everyone who
/// may open the project views and exports it; prices and plans are edited and published only when
/// canManage is set (InventoryPricingPolicy.CanManage and a licence that allows changes).
/// </summary>
internal sealed class InventoryPriceListWindow : Window
{
    /// <summary>
    /// Shows a text made from the row's draft in a read-only column.
    /// </summary>
    private sealed class RowText(Func<InventoryDraft, object?> text) : IValueConverter
    {
        /// <summary>
        /// The binding path "." hands the whole row to the converter; any other value yields null,
        /// so the cell stays blank.
        /// </summary>
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is InventoryDraft draft ? text(draft) : null;
        /// <summary>
        /// Every column using this converter is read-only, so no value is ever written back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
    private readonly SyvaniaServerClient _client;
    private readonly Guid _projectId;
    private readonly bool _canManage;
    /// <summary>
    /// The language code behind every text, number format and the right-to-left choice.
    /// </summary>
    private readonly string _language;
    /// <summary>
    /// Extended selection lets ApplyPercent and EditPlans act on several rows at once; rows cannot
    /// be added because rows come only from the server snapshot.
    /// </summary>
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Extended, MinRowHeight = 32 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _search = new() { MinWidth = 260, Margin = new Thickness(0, 0, 8, 8) };
    /// <summary>
    /// Items are pairs of a nullable status and its label; because SelectedValue is the Key, the
    /// "all" entry yields null, which Filter reads as no status restriction.
    /// </summary>
    private readonly ComboBox _filter = new() { MinWidth = 160, Margin = new Thickness(0, 0, 8, 8), DisplayMemberPath = "Value", SelectedValuePath = "Key" };
    private readonly TextBox _percent = new() { MinWidth = 80, Margin = new Thickness(0, 0, 8, 8) };
    /// <summary>
    /// The snapshot last shown; ExportAsync relies on the LoadAsync it has just run to have set it.
    /// </summary>
    private InventoryPriceList? _snapshot;
    /// <summary>
    /// One draft per unit of _snapshot; Show replaces the whole list, which drops any unpublished
    /// edits.
    /// </summary>
    private List<InventoryDraft> _drafts = [];
    private string T(string key) => InventoryText.Get(key, _language);

    public InventoryPriceListWindow(SyvaniaServerClient client, Guid projectId, bool canManage, string language)
    {
        _client = client; _projectId = projectId; _canManage = canManage; _language = language;
        Title = T("title"); Width = 1200; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        // Any code starting with "ar", so both ar and ar-EG, mirrors the layout.
        FlowDirection = language.StartsWith("ar") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var panel = new DockPanel { Margin = new Thickness(18) }; Content = panel;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        if (canManage) top.Children.Add(new TextBlock { Text = T("draftHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        top.Children.Add(_status);
        var tools = new WrapPanel();
        top.Children.Add(tools);
        _search.ToolTip = T("search");
        tools.Children.Add(_search);
        // Puts an "all" entry with a null key first, then one entry per PropertyStatus value,
        // labelled by looking the status name up as a text key.
        _filter.ItemsSource = new[] { new KeyValuePair<PropertyStatus?, string>(null, T("all")) }
            .Concat(Enum.GetValues<PropertyStatus>().Select(s => new KeyValuePair<PropertyStatus?, string>(s, T(s.ToString())))).ToArray();
        // Index 0 starts unfiltered; SelectionChanged is hooked only later, so this does not call
        // Filter.
        _filter.SelectedIndex = 0;
        tools.Children.Add(_filter);
        var footer = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        void AddButton(Panel target, string key, Action action)
        {
            var button = new Button { Content = T(key), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8) };
            button.Click += (_, _) => action();
            target.Children.Add(button);
        }
        // The editing tools exist only for managers; without them nothing here calls ApplyPercent,
        // EditPlans or PublishAsync.
        if (canManage)
        {
            tools.Children.Add(new TextBlock { Text = T("percent"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 8) });
            tools.Children.Add(_percent);
            AddButton(tools, "apply", ApplyPercent);
            AddButton(tools, "editPlans", EditPlans);
            AddButton(tools, "save", async () => await PublishAsync());
        }
        // Reloading replaces all drafts, so with unsaved changes the user must first agree to
        // discard them.
        AddButton(footer, "refresh", async () => { if (!HasDrafts() || Ask("discard")) await LoadAsync(); });
        // Preview and CSV both go through ExportAsync, which reloads and filters before the action
        // receives the snapshot and rows.
        AddButton(footer, "preview", async () => await ExportAsync((snapshot, rows) =>
            new Window { Title = T("preview"), Owner = this, Width = 1000, Height = 760, Content = new DocumentViewer { Document = InventoryPriceDocument.Create(snapshot, rows, _language) } }.ShowDialog()));
        AddButton(footer, "csv", async () => await ExportAsync((snapshot, rows) =>
        {
            // Splitting the project name on invalid file-name characters and joining the pieces
            // removes those characters, so "Tower/North" becomes "TowerNorth", followed by the
            // snapshot date as yyyy-MM-dd.
            var dialog = new SaveFileDialog { Title = T("csv"), Filter = "CSV (*.csv)|*.csv", FileName = $"{string.Concat(snapshot.Project.Split(Path.GetInvalidFileNameChars()))} {snapshot.AsOfUtc:yyyy-MM-dd}.csv", DefaultExt = ".csv", AddExtension = true };
            // Written as UTF-8 with a byte order mark; nothing is written when the dialog is
            // cancelled.
            if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, InventoryPriceExport.Csv(snapshot, rows, _language), new UTF8Encoding(true));
        }));
        AddButton(footer, "close", Close);

        // Each read-only column binds to the whole row and computes its text from the draft
        // through RowText.
        void Column(string key, Func<InventoryDraft, object?> text) =>
            _grid.Columns.Add(new DataGridTextColumn { Header = T(key), Binding = new Binding(".") { Converter = new RowText(text) }, IsReadOnly = true });
        Column("unit", d => d.Source.Number);
        Column("type", d => InventoryPriceExport.TypeName(d.Source.Type, language));
        Column("building", d => d.Source.Building + " / " + d.Source.Phase);
        Column("area", d => d.Source.Area.ToString("0.##", InventoryPriceExport.Culture(language)));
        Column("floor", d => d.Source.Floor?.ToString() ?? "—");
        Column("bedrooms", d => d.Source.Bedrooms);
        Column("view", d => d.Source.View);
        Column("status", d => T(d.Source.Status.ToString()));
        Column("price", d => InventoryPriceExport.Money(d.Source.Price, d.Source.Currency, language));
        // The only editable column binds straight to PriceText and pushes every keystroke into the
        // draft; for viewers it is read-only.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = T("draftPrice"), IsReadOnly = !canManage,
            Binding = new Binding(nameof(InventoryDraft.PriceText)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        Column("currency", d => d.Source.Currency);
        // An edited plan list, once set, is counted instead of the loaded one.
        Column("plans", d => (d.Plans ?? d.Source.Plans).Count);
        // Only available units take a new price.
        _grid.BeginningEdit += (_, e) => e.Cancel = e.Row.Item is not InventoryDraft { Editable: true };
        panel.Children.Add(_grid);
        // Search text and status choice both rebuild the view predicate; the first load starts
        // once the window has been shown.
        _search.TextChanged += (_, _) => Filter();
        _filter.SelectionChanged += (_, _) => Filter();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// True only for Yes; No or closing the box gives false.
    /// </summary>
    private bool Ask(string key) => MessageBox.Show(this, T(key), T("title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private bool HasDrafts()
    {
        // Cell then row commits push an edit in progress into PriceText before Changed is read;
        // without them the last typed price would be missed.
        _grid.CommitEdit(DataGridEditingUnit.Cell, true);
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        return _drafts.Any(d => d.Changed);
    }

    /// <summary>
    /// A 401 means the session is gone; any other failure is shown with the text of its code.
    /// </summary>
    private string Error<TPayload>(ServerCatalogResult<TPayload> result) => T(result.StatusCode == 401 ? "session_invalid" : result.ErrorCode);

    /// <summary>
    /// Replaces the rows, and every draft with them, by the server's current snapshot; a failure
    /// leaves the rows as they were.
    /// </summary>
    private async Task<bool> LoadAsync()
    {
        // Disabling the window blocks every input during the request, including a second refresh.
        _status.Text = T("loading");
        IsEnabled = false;
        var result = await _client.GetInventoryPriceListAsync(_projectId);
        IsEnabled = true;
        // On failure _snapshot, _drafts and the grid keep their previous state and only the status
        // line shows the error text.
        if (!result.IsSuccessful || result.Payload is null)
        {
            _status.Text = Error(result);
            return false;
        }
        Show(result.Payload);
        return true;
    }

    private void Show(InventoryPriceList snapshot)
    {
        _snapshot = snapshot;
        Title = snapshot.Project + " · " + T("title");
        _status.Text = $"{snapshot.Project} · {snapshot.Company} · {T("asof")}: {snapshot.AsOfUtc:yyyy-MM-dd HH:mm:ss}";
        // Fresh drafts from the snapshot, so earlier edits are gone.
        _drafts = snapshot.Units.Select(u => new InventoryDraft(u, _language)).ToList();
        // A new items source gets a new default view, which is why Filter runs again next.
        _grid.ItemsSource = _drafts;
        Filter();
    }

    private void Filter()
    {
        // Before the first load the items source is null and there is no view to filter.
        if (CollectionViewSource.GetDefaultView(_grid.ItemsSource) is not ICollectionView view) return;
        var text = _search.Text.Trim();
        var status = _filter.SelectedValue as PropertyStatus?;
        // A row passes when its status matches (or "all" is chosen) and the search text is empty
        // or found, ignoring case, in number, building, phase or view; "B2" matches building
        // "Tower B2", and null fields are skipped.
        view.Filter = row => row is InventoryDraft d && (status is null || d.Source.Status == status) && (text.Length == 0 ||
            new[] { d.Source.Number, d.Source.Building, d.Source.Phase, d.Source.View }.Any(v => v?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true));
    }

    /// <summary>
    /// The selected rows that may be edited; none gives the selection hint.
    /// </summary>
    private InventoryDraft[] Selection()
    {
        _grid.CommitEdit(DataGridEditingUnit.Cell, true);
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Rows that are not Editable are dropped silently; selecting three rows of which one is
        // not editable returns two.
        var rows = _grid.SelectedItems.OfType<InventoryDraft>().Where(d => d.Editable).ToArray();
        if (rows.Length == 0) MessageBox.Show(this, T("selection"));
        return rows;
    }

    /// <summary>
    /// The percentage applies to the loaded list price, not to a draft price.
    /// </summary>
    private void ApplyPercent()
    {
        // An unreadable percentage stops before any row changes.
        if (!InventoryDraft.TryDecimal(_percent.Text, _language, out var percent)) { MessageBox.Show(this, T("inventory_invalid")); return; }
        foreach (var row in Selection())
            row.PriceText = InventoryPricingPolicy.Adjust(row.Source.Price, percent).ToString("0.##", InventoryPriceExport.Culture(_language));
        // Redraws the rows so the draft prices set here show in the grid.
        _grid.Items.Refresh();
    }

    private void EditPlans()
    {
        var rows = Selection();
        if (rows.Length == 0) return;
        // The dialog starts from the first selected row's plans, edited or loaded, and its result
        // then overwrites the plans of every selected row.
        var dialog = new InventoryPlansWindow(rows[0].Plans ?? rows[0].Source.Plans, _language) { Owner = this };
        // Cancelling leaves every row's plans as they were.
        if (dialog.ShowDialog() != true) return;
        foreach (var row in rows) row.Plans = dialog.Result;
        _grid.Items.Refresh();
    }

    private async Task PublishAsync()
    {
        // HasDrafts commits the pending edit first, so a just-typed price counts as a change.
        if (!HasDrafts()) { MessageBox.Show(this, T("noChanges")); return; }
        var changed = _drafts.Where(d => d.Changed).ToArray();
        InventoryPriceChange[] changes;
        // If any changed draft cannot form a change, the whole publish stops and the exception
        // message is shown as a text key.
        try { changes = changed.Select(d => d.Change()).ToArray(); }
        catch (InvalidOperationException exception) { MessageBox.Show(this, T(exception.Message)); return; }
        // At most 20 rows are listed in the confirmation; an ellipsis marks that more follow.
        var review = string.Join("\n", changed.Take(20).Select(d => $"{d.Source.Number}: {T("before")} {InventoryPriceExport.Money(d.Source.Price, d.Source.Currency, _language)} · {T("after")} {d.PriceText}" + (d.Plans is null ? "" : $" · {T("plans")}: {d.Plans.Count}")));
        if (MessageBox.Show(this, T("confirm") + "\n\n" + review + (changed.Length > 20 ? "\n…" : ""), T("save"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IsEnabled = false;
        // All changes go in one request.
        var result = await _client.PublishInventoryPricesAsync(_projectId, new InventoryPriceRequest(changes));
        IsEnabled = true;
        // On failure the drafts stay, so the user can correct and publish again.
        if (!result.IsSuccessful || result.Payload is null) { MessageBox.Show(this, Error(result)); return; }
        // The server's answer becomes the new snapshot, so the published prices are now the loaded
        // ones.
        Show(result.Payload);
        MessageBox.Show(this, T("saved"));
    }

    /// <summary>
    /// Exports read the server again, so drafts must be published or discarded first; only the
    /// available rows with a valid price that match the filter are handed on.
    /// </summary>
    private async Task ExportAsync(Action<InventoryPriceList, InventoryUnit[]> export)
    {
        if (HasDrafts()) { MessageBox.Show(this, T("pending")); return; }
        // The reload makes the export match the server; if it fails nothing is exported.
        if (!await LoadAsync()) return;
        // Reads the filtered default view, so only rows visible under the current search and
        // status are passed to Eligible.
        var rows = InventoryPriceExport.Eligible(CollectionViewSource.GetDefaultView(_grid.ItemsSource).Cast<InventoryDraft>().Select(d => d.Source));
        if (rows.Length == 0) { MessageBox.Show(this, T("empty")); return; }
        // _snapshot is set because the LoadAsync just above succeeded and called Show.
        export(_snapshot!, rows);
    }
}
