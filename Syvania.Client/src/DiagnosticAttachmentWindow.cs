/*
 * Lists a diagnostic session's stored reports newest first, shows the selected one as localized
 * preview text, and sends it by hand to one conversation thread after a Yes/No confirmation.
 * Choosing a report sets _original and _toSend. SendAsync passes both to the session's
 * SendManuallyAsync, together with the thread id and a token that is cancelled when the window
 * closes. After the first confirmed attempt the report choice is frozen, and the window cannot be
 * closed while a send is running. ShowReport is a separate static, read-only viewer that checks a
 * report before showing it.
 */
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Core.Communication;
using Syvania.Core.Diagnostics;

namespace Syvania.Client;

public sealed class DiagnosticAttachmentWindow : System.Windows.Window
{
    private readonly WindowsDiagnosticSession _session;
    private readonly Guid _thread;
    /// <summary>
    /// Each entry is shown through Item.Label.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox _reports = new() { DisplayMemberPath = nameof(Item.Label), MinHeight = 38 };
    private readonly System.Windows.Controls.TextBox _preview = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, MinHeight = 180 };
    private readonly Grid _root = new() { Margin = new(20) };
    private readonly System.Windows.Controls.TextBlock _state = CommunicationUi.Text("", 14);
    private readonly System.Windows.Controls.Button _send;
    /// <summary>
    /// The token goes to SendManuallyAsync and is cancelled in the Closed handler.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Both are set together from the selected item; _original is the stored report and _toSend is
    /// the copy handed to the session.
    /// </summary>
    private DiagnosticReport? _original, _toSend;
    /// <summary>
    /// _sending blocks a second send and closing during a send; _attempted stays true after any
    /// confirmed attempt, whether it succeeded or failed.
    /// </summary>
    private bool _sending, _attempted;
    public DiagnosticAttachmentWindow(WindowsDiagnosticSession session, Guid thread)
    {
        _session = session;
        _thread = thread;
        Title = CommunicationUi.T("diagnostics_preview");
        CommunicationUi.Style(this, 800, 700);
        _root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        _root.RowDefinitions.Add(new() { Height = new(1, System.Windows.GridUnitType.Star) });
        _root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        var top = new StackPanel();
        top.Children.Add(CommunicationUi.Text(Title, 22));
        top.Children.Add(CommunicationUi.Text(CommunicationUi.T("diagnostics_confirm"), 14));
        top.Children.Add(_reports);
        _root.Children.Add(top);
        Grid.SetRow(_preview, 1);
        _root.Children.Add(_preview);
        var bottom = new StackPanel();
        bottom.Children.Add(_state);
        var buttons = new WrapPanel();
        _send = CommunicationUi.Button("send", async (_, _) => await SendAsync());
        buttons.Children.Add(_send);
        buttons.Children.Add(CommunicationUi.Button("cancel", (_, _) => Close()));
        bottom.Children.Add(buttons);
        Grid.SetRow(bottom, 2);
        _root.Children.Add(bottom);
        Content = _root;
        _reports.SelectionChanged += (_, _) =>
        {
            // After an attempt the previous pair is kept, so a retry sends the same report.
            if (_attempted) return;
            _original = (_reports.SelectedItem as Item)?.Report;
            // The report is sent under its own ReportId; the session refuses a copy whose identity
            // differs from the stored original.
            _toSend = _original;
            _preview.Text = _toSend is null ? "" : DiagnosticPreviewText.Format(_toSend, MainWindow.CurrentLanguageCode);
            _send.IsEnabled = _toSend is not null && _session.IsCurrent;
        };
        // The handler is attached before ItemsSource is set, so selecting index 0 fires it and
        // fills the preview. For example, reports from 10:00 and 12:00 are listed 12:00 first, and
        // the 12:00 report is selected.
        _reports.ItemsSource = session.Reports.OrderByDescending(static x => x.OccurredAtUtc).Select(static x => new Item(x)).ToArray();
        _reports.SelectedIndex = _reports.Items.Count > 0 ? 0 : -1;
        if (_reports.Items.Count == 0) _state.Text = CommunicationUi.T("diagnostics_empty");
        // With an empty list no selection event fires, so the button state is set here by the same
        // rule as in the handler.
        _send.IsEnabled = _toSend is not null && session.IsCurrent;
        // Cancelling Closing keeps the window open until SendManuallyAsync returns or throws.
        Closing += (_, e) => { if (_sending) e.Cancel = true; };
        Closed += (_, _) => _cancel.Cancel();
    }
    private async Task SendAsync()
    {
        // The button can be clicked again while a send is awaited, so re-entry returns early.
        if (_sending || _original is null || _toSend is null) return;
        if (!_session.IsCurrent) { _state.Text = CommunicationUi.T("diagnostics_disabled_test"); return; }
        // No is the default result, so anything but an explicit Yes stops the send.
        if (MessageBox.Show(this, CommunicationUi.T("diagnostics_confirm"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _sending = true;
        _attempted = true;
        _root.IsEnabled = false;
        try
        {
            await _session.SendManuallyAsync(_original, _toSend, _thread, _cancel.Token);
            // Cleared before DialogResult is set, because setting it closes the window and the
            // Closing handler would otherwise cancel the close.
            _sending = false;
            DialogResult = true;
        }
        catch (Exception e) { _state.Text = CommunicationUi.Error(e); }
        finally
        {
            _sending = false;
            _root.IsEnabled = true;
            // The list stays disabled after any attempt, in line with _attempted.
            _reports.IsEnabled = false;
        }
    }
    public static void ShowReport(System.Windows.Window owner, DiagnosticReport report)
    {
        // A report that fails validation at its own timestamp is refused with a
        // CommunicationException instead of being shown.
        if (!DiagnosticCapture.IsValid(report, report.OccurredAtUtc)) throw new CommunicationException("invalid");
        System.Windows.Controls.TextBox box = new() { Text = DiagnosticPreviewText.Format(report, MainWindow.CurrentLanguageCode), IsReadOnly = true, AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Margin = new(18) };
        var window = new System.Windows.Window { Title = CommunicationUi.T("diagnostics_preview"), Owner = owner, Content = box };
        CommunicationUi.Style(window, 760, 640);
        window.ShowDialog();
    }
    private sealed record Item(DiagnosticReport Report)
    {
        /// <summary>
        /// For example: the formatted date, the exception type, and the occurrence count, joined by
        /// " · ".
        /// </summary>
        public string Label => CommunicationUi.Date(Report.OccurredAtUtc) + " · " + Report.ExceptionType + " · " + Report.Count;
    }
}
