/*
 * Shows what local diagnostic collection does and lets the user turn automatic sending on or off
 * for one session. If the session is null or not current, the checkbox and Save are disabled and a
 * disabled-test message is shown in place of the pending count. Save stores the checkbox value
 * through SetAutomaticEnabled and reports a storage error when that returns false. After enabling
 * succeeds, it flushes pending automatic reports.
 */
using Syvania.Client.Infrastructure;
using System.Windows;
using System.Windows.Controls;

namespace Syvania.Client;

public sealed class DiagnosticSettingsWindow : System.Windows.Window
{
    /// <summary>
    /// Every use checks for null, and for IsCurrent, before acting.
    /// </summary>
    private readonly WindowsDiagnosticSession? _session;
    private readonly CheckBox _enabled = new() { Margin = new(0, 14, 0, 14), MinHeight = 38 };
    private readonly System.Windows.Controls.TextBlock _state = CommunicationUi.Text("", 14);
    public DiagnosticSettingsWindow(WindowsDiagnosticSession? session)
    {
        _session = session;
        Title = CommunicationUi.T("diagnostics_settings");
        CommunicationUi.Style(this, 760, 640);
        var root = new Grid { Margin = new(20) };
        root.RowDefinitions.Add(new() { Height = new(1, System.Windows.GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(CommunicationUi.Text(Title, 22));
        text.Children.Add(CommunicationUi.Text(CommunicationUi.T("diagnostics_explanation"), 14));
        text.Children.Add(CommunicationUi.Text(CommunicationUi.T("diagnostics_local"), 14));
        text.Children.Add(CommunicationUi.Text(CommunicationUi.T("diagnostics_revoke"), 14));
        _enabled.Content = CommunicationUi.Text(CommunicationUi.T("diagnostics_auto"), 14);
        // Comparing with true maps a null session to unchecked.
        _enabled.IsChecked = session?.AutomaticEnabled == true;
        _enabled.IsEnabled = session?.IsCurrent == true;
        text.Children.Add(_enabled);
        // The report count is read once when the window opens and is not refreshed.
        text.Children.Add(CommunicationUi.Text(session?.IsCurrent == true ? CommunicationUi.T("diagnostics_pending_count") + ": " + session.Reports.Count : CommunicationUi.T("diagnostics_disabled_test"), 14));
        root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = text, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        var footer = new StackPanel();
        footer.Children.Add(_state);
        var buttons = new WrapPanel();
        var save = CommunicationUi.Button("save", async (_, _) =>
        {
            // This is checked again at click time instead of relying on the button state set at
            // construction.
            if (_session is not { IsCurrent: true }) { _state.Text = CommunicationUi.T("diagnostics_disabled_test"); return; }
            var enabled = _enabled.IsChecked == true;
            if (!_session.SetAutomaticEnabled(enabled)) { _state.Text = CommunicationUi.T("diagnostics_storage_error"); return; }
            _state.Text = CommunicationUi.T(enabled ? "diagnostics_enabled" : "diagnostics_disabled");
            // The flush runs only when enabling has been stored; disabling sends nothing.
            if (enabled) await _session.FlushAutomaticAsync();
        });
        // Save is enabled in the same cases as the checkbox.
        save.IsEnabled = session?.IsCurrent == true;
        buttons.Children.Add(save);
        buttons.Children.Add(CommunicationUi.Button("close", (_, _) => Close()));
        footer.Children.Add(buttons);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;
    }
}
