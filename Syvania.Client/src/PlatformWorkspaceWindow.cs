/*
 * Shows two read-only tabs, one listing companies and one listing drafts, both loaded from the
 * server workspace endpoints. It also offers buttons to refresh, preview the selected company's
 * inventory, create or open a draft and, for admins, manage assignments. The constructor builds
 * the layout and runs Reload when the window loads, after the refresh button and after each draft
 * dialog closes. It cancels the shared token source when the window closes. A guard empties both
 * grids once access is lost or another user signs in. Reload checks the session user before and
 * after its requests, so rows fetched for one user are not shown once the session has moved on.
 */
using Syvania.Client.Infrastructure;
using Syvania.Core.Synchronization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Syvania.Core.Services;
using Syvania.Client.Security;

namespace Syvania.Client;

public sealed class PlatformWorkspaceWindow : Window
{
    private readonly SyvaniaServerClient _client;
    private readonly string _language;
    private readonly bool _admin;
    /// <summary>
    /// Taken from the session once, when the window is created. Both Reload and the guard compare
    /// the current session user against it, so a sign-in as someone else while this window is open
    /// counts as lost access.
    /// </summary>
    private readonly Guid _actor = AppSession.UserId;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid _companies = WorkspaceUi.Grid();
    private readonly DataGrid _drafts = WorkspaceUi.Grid();
    /// <summary>
    /// Cancelled on Closed and passed to both workspace requests, so a load still running when the
    /// window closes ends with OperationCanceledException, which Reload swallows.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// True while Reload runs, so a second click or a dialog-triggered reload during a load returns
    /// at once instead of starting overlapping requests.
    /// </summary>
    private bool _busy;
    private string T(string key) => PlatformWorkspaceText.Get(key, _language);

    public PlatformWorkspaceWindow(SyvaniaServerClient client, string language, bool employeeMain = false)
    {
        _client = client;
        _language = language;
        // Fixed from the role at construction; it decides whether the assignments button exists
        // and is handed to every draft window.
        _admin = PlatformWorkspacePolicy.IsAdmin(AppSession.Role);
        WorkspaceUi.Setup(this, T("title"), language);
        var panel = new DockPanel { Margin = new(16) };
        var title = new TextBlock { Text = T("title") + "\n" + T("helpBody"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        var buttons = new WrapPanel();
        buttons.Children.Add(WorkspaceUi.Button(T("refresh"), async () => await Reload()));
        buttons.Children.Add(WorkspaceUi.Button(T("inventory"), () =>
        {
            // Does nothing when no company row is selected.
            if (_companies.SelectedItem is WorkspaceCompany company)
                new CompanyInventoryPreviewWindow(client, company.Id, company.Name, language) { Owner = this }.ShowDialog();
        }));
        if (_admin) buttons.Children.Add(WorkspaceUi.Button(T("assignments"), () => new WorkspaceAssignmentWindow(client, language) { Owner = this }.ShowDialog()));
        // ShowDialog blocks until the draft window closes, so the reload that follows shows any
        // draft saved there.
        buttons.Children.Add(WorkspaceUi.Button(T("new"), async () => { new WorkspaceDraftWindow(client, language, null, _admin) { Owner = this }.ShowDialog(); await Reload(); }));
        buttons.Children.Add(WorkspaceUi.Button(T("open"), async () =>
        {
            if (_drafts.SelectedItem is WorkspaceDraft draft) { new WorkspaceDraftWindow(client, language, draft, _admin) { Owner = this }.ShowDialog(); await Reload(); }
        }));
        buttons.Children.Add(WorkspaceUi.Button(T("help"), () => MessageBox.Show(this, T("helpBody") + "\n\n" + T("draftHint"), T("title"))));
        if (employeeMain) buttons.Children.Add(WorkspaceUi.Button(T("signout"), () => ((App)Application.Current).SignOut(this)));
        DockPanel.SetDock(buttons, Dock.Top);
        panel.Children.Add(buttons);
        DockPanel.SetDock(_status, Dock.Bottom);
        panel.Children.Add(_status);
        var tabs = new TabControl();
        WorkspaceUi.Column(_companies, T("CompanyName"), nameof(WorkspaceCompany.Name), 430);
        // CanEdit goes through a converter that turns the flag into localized "allowed" or "read
        // only" text instead of a raw true/false.
        _companies.Columns.Add(new DataGridTextColumn { Header = T("edit"), Binding = new Binding(nameof(WorkspaceCompany.CanEdit)) { Converter = new EditAccessConverter(language) }, Width = 200 });
        WorkspaceUi.Column(_drafts, T("CompanyName"), nameof(WorkspaceDraft.CompanyName), 270);
        WorkspaceUi.Column(_drafts, T("ContactName"), nameof(WorkspaceDraft.ContactName), 230);
        _drafts.Columns.Add(new DataGridTextColumn { Header = PrivateInventoryFieldText.Get(nameof(WorkspaceDraft.Status), language), Binding = new Binding(nameof(WorkspaceDraft.Status)) { Converter = new DraftStatusConverter(language) }, Width = 220 });
        tabs.Items.Add(new TabItem { Header = T("inventory"), Content = _companies });
        tabs.Items.Add(new TabItem { Header = T("drafts"), Content = _drafts });
        panel.Children.Add(tabs);
        Content = panel;
        Loaded += async (_, _) => await Reload();
        Closed += (_, _) => _stop.Cancel();
        // Same clearing as the error path in Reload, applied by the guard's timer when access
        // changes between reloads.
        WorkspaceUi.Guard(this, _actor, () =>
        {
            _companies.ItemsSource = null;
            _drafts.ItemsSource = null;
            _status.Text = T("error");
        });
    }

    /// <summary>
    /// Uses the status value's ToString() as the key into the workspace text table; a null status
    /// is looked up with an empty string. ConvertBack throws because both grids are read-only.
    /// </summary>
    private sealed class DraftStatusConverter(string language) : IValueConverter
    {
        public object Convert(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) =>
            PlatformWorkspaceText.Get(value?.ToString() ?? "", language);
        public object ConvertBack(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    private sealed class EditAccessConverter(string language) : IValueConverter
    {
        /// <summary>
        /// Only a boxed true shows the allowed text; false, null or anything else shows read-only.
        /// Language matches by prefix, so "de-AT" gets German, and anything not starting with "de"
        /// or "ar" gets English.
        /// </summary>
        public object Convert(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) =>
            value is true ? language.StartsWith("de") ? "Erlaubt" : language.StartsWith("ar") ? "مسموح" : "Allowed" :
            language.StartsWith("de") ? "Nur Lesen" : language.StartsWith("ar") ? "للقراءة فقط" : "Read only";
        public object ConvertBack(object? value, Type type, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    private async Task Reload()
    {
        if (_busy) return;
        _busy = true;
        // Clears old rows before loading, so a failed or rejected load leaves nothing from the
        // earlier user or fetch on screen.
        _companies.ItemsSource = null;
        _drafts.ItemsSource = null;
        _status.Text = T("loading");
        try
        {
            if (!AppSession.HasCurrentAccess || AppSession.UserId != _actor) throw new UnauthorizedAccessException();
            var companies = await _client.WorkspaceGetAsync<WorkspaceCompany[]>("companies", _stop.Token);
            var drafts = await _client.WorkspaceGetAsync<WorkspaceDraft[]>("drafts", _stop.Token);
            // Checked again after both awaits because the session can change while the requests
            // are in flight.
            if (!AppSession.HasCurrentAccess || AppSession.UserId != _actor) throw new UnauthorizedAccessException();
            _companies.ItemsSource = companies;
            _drafts.ItemsSource = drafts;
            _status.Text = T("scope");
        }
        catch (OperationCanceledException) { }
        catch
        {
            _companies.ItemsSource = null;
            _drafts.ItemsSource = null;
            _status.Text = T("error");
        }
        finally { _busy = false; }
    }
}
