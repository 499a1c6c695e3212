/*
 * Lists a company's resale drafts, fetched page by page from the server, in a WPF window and opens
 * a modal form to view, create or edit one. Reload walks the pages, records whether editing is
 * allowed and fills the grid. Edit builds a form from a snapshot, parses the entered text back
 * into a change, checks it with ResaleDraftRules and saves it. Both paths share the busy and
 * canEdit flags and a cancellation source that is cancelled when the window closes. Both also
 * check that the session user is still the one captured when the window was built.
 */
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client;

public sealed class ResaleDraftsWindow : Window {
    private readonly SyvaniaServerClient client;
    /// <summary>
    /// actor is read once at construction, so ValidActor fails once the session switches to another
    /// user.
    /// </summary>
    private readonly Guid company, actor = AppSession.UserId;
    private readonly string language;
    private readonly bool readOnly;
    private readonly Button create, open;
    private readonly CancellationTokenSource stop = new();
    private readonly DataGrid grid = WorkspaceUi.Grid();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// busy stops reloads and edits from overlapping; canEdit comes from the server's answer and is
    /// always false in readOnly mode.
    /// </summary>
    private bool busy, canEdit;

    private string T(string key) => ResaleDraftText.Get(key, language);
    /// <summary>
    /// Checked before and after each server call, so a session change during an await aborts the
    /// result.
    /// </summary>
    private bool ValidActor => AppSession.HasCurrentAccess && AppSession.UserId == actor;

    public ResaleDraftsWindow(SyvaniaServerClient client, Guid company, string language, bool readOnly = false) {
        this.client = client; this.company = company; this.language = language; this.readOnly = readOnly;
        WorkspaceUi.Setup(this, T("title"), language);

        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = T("hint"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) });
        var actions = new WrapPanel();
        actions.Children.Add(WorkspaceUi.Button(T("refresh"), async () => await Reload()));
        // Both buttons stay disabled until a Reload succeeds.
        create = WorkspaceUi.Button(T("new"), () => Edit(null)); create.IsEnabled = false; actions.Children.Add(create);
        open = WorkspaceUi.Button(T("open"), () => { if (grid.SelectedItem is Row row) Edit(row.Snapshot); }); open.IsEnabled = false; actions.Children.Add(open);
        actions.Children.Add(WorkspaceUi.Button(T("help"), () => MessageBox.Show(this, T("workflow") + "\n\n" + T("limits"), T("title"))));
        top.Children.Add(actions); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        WorkspaceUi.Column(grid, T("Title"), nameof(Row.Title), 390); WorkspaceUi.Column(grid, T("ReportedAreaSquareMeters"), nameof(Row.Area), 220);
        WorkspaceUi.Column(grid, T("AskingPrice"), nameof(Row.Price), 180); WorkspaceUi.Column(grid, T("SellerName"), nameof(Row.Seller), 240);
        // A double-click is ignored while loading; Edit repeats the busy check for the buttons.
        grid.MouseDoubleClick += (_, _) => { if (grid.SelectedItem is Row row && !busy) Edit(row.Snapshot); };
        root.Children.Add(grid); Content = root;
        // Closing cancels the token for any pending fetch or save; Reload swallows that
        // cancellation without touching the status.
        Loaded += async (_, _) => await Reload(); Closed += (_, _) => stop.Cancel();
        // The callback passed to Guard clears the grid and disables the buttons.
        WorkspaceUi.Guard(this, actor, () => { grid.ItemsSource = null; create.IsEnabled = open.IsEnabled = false; status.Text = T("error"); });
    }
    private sealed record Row(ResaleDraftSnapshot Snapshot, string Language) {
        public string Title => Snapshot.Data.Title;
        public string Seller => Snapshot.Data.SellerName;
        /// <summary>
        /// "0.##" drops trailing zeros, so 120.00 shows as "120" and 85.5 as "85.5"; a null area
        /// shows "—".
        /// </summary>
        public string Area => (Snapshot.Data.ReportedAreaSquareMeters?.ToString("0.##") ?? "—") + " m² · " + ResaleDraftText.Get(Snapshot.Data.AreaBasis.ToString(), Language);
        /// <summary>
        /// N0 rounds to whole units with the current culture's grouping, so 1250000.6 with USD
        /// shows as "1,250,001 USD" under en-US.
        /// </summary>
        public string Price => (Snapshot.Data.AskingPrice?.ToString("N0") ?? "—") + " " + Snapshot.Data.CurrencyCode;
    }
    private async Task Reload() {
        // The grid and buttons are cleared first so stale rows cannot be opened mid-load.
        if (busy) return; busy = true; create.IsEnabled = open.IsEnabled = false; grid.ItemsSource = null; status.Text = T("loading");
        try { if (!ValidActor) throw new UnauthorizedAccessException();
            var rows = new List<Row>(); var offset = 0; canEdit = false;
            // Pages are requested until NextOffset is null, e.g. 0, 50, 100, then stop. An offset
            // that does not grow, such as 50 then 50, throws instead of looping. canEdit keeps the
            // last page's value.
            while (true) { var page = await client.GetResaleDraftsAsync(company, offset, stop.Token); if (!ValidActor) throw new UnauthorizedAccessException(); canEdit = !readOnly && page.CanEdit; rows.AddRange(page.Items.Select(s => new Row(s, language))); if (page.NextOffset is not { } next) break; if (next <= offset) throw new InvalidOperationException(); offset = next; }
            // Open is enabled even when read-only, because the form then shows disabled fields.
            grid.ItemsSource = rows; create.IsEnabled = canEdit; open.IsEnabled = true; status.Text = rows.Count + " · " + (canEdit ? T("online") : T("readOnly") + " · " + T("online"));
        } catch (OperationCanceledException) { } catch { grid.ItemsSource = null; canEdit = false; status.Text = T("error"); } finally { busy = false; }
    }
    private void Edit(ResaleDraftSnapshot? snapshot) {
        // A null snapshot means a new draft and needs canEdit; existing drafts may be opened just
        // to view.
        if (busy || !ValidActor || snapshot is null && !canEdit) return;
        // A new draft gets a fresh id, a source key of "manual-" plus 32 hex digits, revision 0
        // and default data.
        var s = snapshot ?? new ResaleDraftSnapshot(Guid.NewGuid(), company, "manual-" + Guid.NewGuid().ToString("N"), 0, new());
        var d = s.Data;
        var text = new Dictionary<string, string> { ["Title"] = d.Title, ["Location"] = d.Location, ["SellerName"] = d.SellerName,
            ["SellerContact"] = d.SellerContact, ["ReportedAreaSquareMeters"] = d.ReportedAreaSquareMeters?.ToString() ?? "", ["AreaBasis"] = d.AreaBasis.ToString(),
            ["AskingPrice"] = d.AskingPrice?.ToString() ?? "", ["CurrencyCode"] = d.CurrencyCode, ["CommissionPercent"] = d.CommissionPercent?.ToString() ?? "",
            ["Bedrooms"] = d.Bedrooms?.ToString() ?? "", ["Bathrooms"] = d.Bathrooms?.ToString() ?? "", ["Floor"] = d.Floor?.ToString() ?? "",
            ["HasElevator"] = d.HasElevator?.ToString() ?? "", ["Notes"] = d.Notes };
        // Keys listed here get combo boxes; every other key gets a text box.
        var choices = new Dictionary<string, (string Value, string Label)[]> {
            ["AreaBasis"] = Enum.GetNames<ResaleAreaBasis>().Select(x => (x, T(x))).ToArray(),
            ["HasElevator"] = [("", T("Unspecified")), ("True", T("yes")), ("False", T("no"))],
            ["CurrencyCode"] = new[] { "EGP", "EUR", "GBP", "USD", "CHF", "AED", "SAR" }.Select(x => (x, x)).ToArray() };
        var form = new Window(); WorkspaceUi.Setup(form, T("title"), language); form.Width = Math.Min(form.Width, 760); form.Owner = this;
        var panel = new StackPanel { Margin = new Thickness(18) }; panel.Children.Add(new TextBlock { Text = T("hint"), TextWrapping = TextWrapping.Wrap });
        var fields = new Dictionary<string, Func<string>>();
        foreach (var (key, value) in text) {
            panel.Children.Add(new TextBlock { Text = T(key), Margin = new(0, 12, 0, 4) });
            if (choices.TryGetValue(key, out var values)) {
                // If the stored value is not among the choices, nothing is selected and the save
                // reads "". For AreaBasis that makes Enum.Parse throw and shows the error.
                var box = new ComboBox { ItemsSource = values.Select(x => new Choice(x.Value, x.Label)).ToArray(), DisplayMemberPath = nameof(Choice.Label), SelectedValuePath = nameof(Choice.Value), SelectedValue = value, IsEnabled = canEdit, MinHeight = 32 };
                panel.Children.Add(box); fields[key] = () => box.SelectedValue?.ToString() ?? "";
            } else { var box = new TextBox { Text = value, IsReadOnly = !canEdit, TextWrapping = TextWrapping.Wrap, AcceptsReturn = key == "Notes", MinHeight = key == "Notes" ? 120 : 32, MaxLength = key == "Title" ? 250 : key == "SellerName" ? 200 : key == "Notes" ? 4000 : 500 }; panel.Children.Add(box); fields[key] = () => box.Text; }
        }
        panel.Children.Add(new TextBlock { Text = T("source"), Margin = new(0, 18, 0, 4) });
        // The source key and texts are shown read-only and are not part of the saved change.
        panel.Children.Add(new TextBox { Text = s.SourceKey + "\n" + d.SourceDescription + "\n" + d.SourceText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100 });
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(message);
        var buttons = new WrapPanel(); var saving = false;
        // The saving flag and the disabled panel prevent a second submit.
        if (canEdit) buttons.Children.Add(WorkspaceUi.Button(T("save"), async () => { if (saving || !ValidActor) return; saving = true; panel.IsEnabled = false; try {
            string U(string k) => fields[k]().Trim();
            // Parsing uses the current culture and allows only a sign and a decimal point. Under
            // en-US "12.5" gives 12.5, while "1,250" fails and shows the error.
            decimal? Dec(string k) => U(k) == "" ? null : decimal.Parse(U(k), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.CurrentCulture);
            int? Int(string k) => U(k) == "" ? null : int.Parse(U(k), System.Globalization.CultureInfo.CurrentCulture);
            // Every field but Notes is trimmed. An empty HasElevator becomes null, and "True" or
            // "False" become the bool.
            var change = new ResaleDraftChange(s.Id, company, s.SourceKey, s.Revision, d with { Title = U("Title"), Location = U("Location"), SellerName = U("SellerName"), SellerContact = U("SellerContact"), ReportedAreaSquareMeters = Dec("ReportedAreaSquareMeters"), AreaBasis = Enum.Parse<ResaleAreaBasis>(U("AreaBasis")), AskingPrice = Dec("AskingPrice"), CurrencyCode = U("CurrencyCode"), CommissionPercent = Dec("CommissionPercent"), Bedrooms = Int("Bedrooms"), Bathrooms = Int("Bathrooms"), Floor = Int("Floor"), HasElevator = U("HasElevator") == "" ? null : bool.Parse(U("HasElevator")), Notes = fields["Notes"]() });
            if (!ResaleDraftRules.Valid(change)) throw new InvalidOperationException();
            // saving is cleared before DialogResult is set, otherwise the Closing handler would
            // cancel the close this triggers.
            await client.SaveResaleDraftAsync(change, stop.Token); if (!ValidActor) throw new UnauthorizedAccessException(); saving = false; form.DialogResult = true;
        } catch { message.Text = T("error"); } finally { saving = false; panel.IsEnabled = true; } }));
        buttons.Children.Add(WorkspaceUi.Button(T("close"), form.Close)); panel.Children.Add(buttons);
        form.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The form cannot be closed while a save is in flight.
        form.Closing += (_, e) => { if (saving) e.Cancel = true; };
        WorkspaceUi.Guard(form, actor, () => { panel.Children.Clear(); panel.Children.Add(new TextBlock { Text = T("error") }); });
        // A successful save reloads the list; Reload catches its own errors, so the task is
        // discarded.
        if (form.ShowDialog() == true) _ = Reload();
    }
    /// <summary>
    /// Pairs the stored value with its translated label for combo box binding.
    /// </summary>
    private sealed record Choice(string Value, string Label);
}
