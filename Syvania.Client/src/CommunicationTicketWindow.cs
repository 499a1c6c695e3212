/*
 * Collects a subject and message for a new support ticket and submits them through the transport,
 * while keeping the window from closing mid-request or losing typed text. Send validates the
 * fields, disables the form and awaits CreateSupportTicketAsync. On success it stores the returned
 * id in ThreadId and sets DialogResult, which closes the window. The Closing handler reads the
 * _saving and _saved flags that Send maintains. Closed cancels the shared token, so a pending
 * request is cancelled when the window goes away.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvania.Core.Communication;

namespace Syvania.Client;

public sealed class CommunicationTicketWindow : Window
{
    private readonly ICommunicationTransport _transport;
    private readonly TextBox _subject = new() { MinHeight = 38, MaxLength = 160 };
    private readonly TextBox _text = new() { MinHeight = 150, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 4000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _state = CommunicationUi.Text(string.Empty);
    private readonly Grid _surface = new() { Margin = new Thickness(20) };
    /// <summary>
    /// Created once per window and sent with every attempt, so a retry after a failed send carries
    /// the same command id.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();
    private readonly CancellationTokenSource _cancel = new();
    private bool _saving;
    private bool _saved;

    public Guid? ThreadId { get; private set; }

    public CommunicationTicketWindow(ICommunicationTransport transport)
    {
        _transport = transport;
        Title = CommunicationUi.T("new_ticket");
        CommunicationUi.Style(this, 690, 600);
        _surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var fields = new StackPanel();
        fields.Children.Add(CommunicationUi.Text(Title, 22));
        fields.Children.Add(CommunicationUi.Text(CommunicationUi.T("supportHint")));
        fields.Children.Add(CommunicationUi.Text(CommunicationUi.T("subject")));
        fields.Children.Add(_subject);
        fields.Children.Add(CommunicationUi.Text(CommunicationUi.T("message")));
        fields.Children.Add(_text);
        _surface.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var footer = new StackPanel();
        footer.Children.Add(_state);
        var actions = new WrapPanel();
        actions.Children.Add(CommunicationUi.Button("send", async (_, _) => await Send()));
        actions.Children.Add(CommunicationUi.Button("cancel", (_, _) => Close()));
        footer.Children.Add(actions);
        Grid.SetRow(footer, 1);
        _surface.Children.Add(footer);
        Content = _surface;
        Closing += (_, e) =>
        {
            // The window refuses to close while a send is in flight, and asks before discarding
            // only when the subject or message holds non-blank text.
            if (_saving) { e.Cancel = true; return; }
            if (!_saved && (!string.IsNullOrWhiteSpace(_text.Text) || !string.IsNullOrWhiteSpace(_subject.Text)))
                e.Cancel = MessageBox.Show(this, CommunicationUi.T("discard"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes;
        };
        Closed += (_, _) => _cancel.Cancel();
    }

    private async Task Send()
    {
        if (_saving) return;
        if (string.IsNullOrWhiteSpace(_subject.Text) || string.IsNullOrWhiteSpace(_text.Text)) { _state.Text = CommunicationUi.T("invalid"); return; }
        _saving = true;
        _surface.IsEnabled = false;
        // _saving is cleared before DialogResult is set because that assignment raises Closing,
        // which would otherwise cancel the close. On failure the error text is shown and the
        // finally block re-enables the form for another try.
        try { var ack = await _transport.CreateSupportTicketAsync(new SupportTicketCommand(_commandId, _subject.Text, _text.Text), _cancel.Token); ThreadId = ack.Id; _saved = true; _saving = false; DialogResult = true; }
        catch (Exception ex) { _state.Text = CommunicationUi.Error(ex); }
        finally { _saving = false; _surface.IsEnabled = true; }
    }
}
