/*
 * Shows a company's support threads, company-chat threads and company connections in a WPF window,
 * all loaded through one ICommunicationTransport. Every load and save goes through Run, which lets
 * one operation run at a time, reports status in the footer and, on a "denied"
 * CommunicationException, clears all data and stops polling. Refresh fetches the overview first
 * and uses its permission flags to decide which lists to fetch and which tabs to show, while
 * Preserve keeps each grid's selection across reloads. A 12-second timer refreshes silently while
 * the window is active. Closing cancels the shared token and stops the timer.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Syvania.Core.Communication;

namespace Syvania.Client;

/// <summary>
/// _cancel supplies the token for every transport call and is cancelled only when the window
/// closes, so in-flight requests end with OperationCanceledException after close.
/// </summary>
public sealed class CommunicationWindow:Window{readonly ICommunicationTransport _transport;readonly CancellationTokenSource _cancel=new();readonly DispatcherTimer _poll=new(){Interval=TimeSpan.FromSeconds(12)};readonly Grid _surface=new(){Margin=new(18)};readonly TabControl _tabs=new();readonly DataGrid _company=CommunicationUi.Grid(("subject","Title"),("unread","Unread")),_support=CommunicationUi.Grid(("subject","Title"),("companies","Company"),("status","Status"),("unread","Unread")),_connections=CommunicationUi.Grid(("companies","Name"),("status","Status"),("contacts","Direction"));readonly TextBlock _state=CommunicationUi.Text("",14),_overview=CommunicationUi.Text("",18);readonly TextBox _search=new(){MaxLength=100,MinHeight=38,MinWidth=180,Width=250,Margin=new(0,4,8,4)};readonly ComboBox _results=new(){DisplayMemberPath=nameof(CommunicationCompany.Name),MinHeight=38,MinWidth=220,MaxWidth=340,Margin=new(0,4,8,4)};
    readonly Button _invite,_accept,_decline,_revoke,_block,_searchButton;
    /// <summary>
    /// _pendingConnection keeps the last connection command until it is saved, so repeating the
    /// same action reuses its Guid. The offsets are the start of the page currently shown in each
    /// list.
    /// </summary>
    readonly Button _companyNext,_companyPrevious,_supportNext,_supportPrevious,_connectionsNext,_connectionsPrevious;readonly TabItem _companyTab,_connectionsTab;CommunicationOverview? _access;ConnectionCommand? _pendingConnection;int _companyOffset,_supportOffset,_connectionOffset;
/// <summary>
/// Each holds the NextOffset from that list's last page. Null disables its Next button, and Next
/// jumps to this value rather than adding a page size.
/// </summary>
int? _companyAfter,_supportAfter,_connectionAfter;
/// <summary>
/// _busy is held by Run for the whole operation. _closed stops late completions from touching the
/// UI after the window has closed.
/// </summary>
bool _busy,_closed;

private sealed record ThreadView(CommunicationThread Item){
public string Title=>Item.Title;
public string Company=>Item.CompanyName;
/// <summary>
/// A thread without a status shows an empty cell instead of a translated "null".
/// </summary>
public string Status=>Item.Status is { } status?CommunicationUi.T(status.ToString()):"";
public int Unread=>Item.UnreadCount;
}
private sealed record ConnectionView(ConnectionRow Item){
public string Name=>Item.OtherCompanyName;
public string Status=>CommunicationUi.T(Item.Status.ToString());
/// <summary>
/// Direction is filled only for pending connections, where Incoming tells who sent the invitation.
/// </summary>
public string Direction=>Item.Status is ConnectionStatus.Pending?CommunicationUi.T(Item.Incoming?"incoming":"outgoing"):"";
}
/// <summary>
/// The root grid has three rows: header, tabs that take the remaining height, and a status footer.
/// </summary>
public CommunicationWindow(ICommunicationTransport transport){_transport=transport;Title=CommunicationUi.T("title");CommunicationUi.Style(this,1100,760);_surface.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});_surface.RowDefinitions.Add(new RowDefinition());_surface.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});var top=new StackPanel();top.Children.Add(CommunicationUi.Text(Title,23));top.Children.Add(_overview);
 var actions=new WrapPanel();actions.Children.Add(CommunicationUi.Button("refresh",async(_,_)=>await Run(Refresh)));actions.Children.Add(CommunicationUi.Button("new_ticket",async(_,_)=>await NewTicket()));actions.Children.Add(CommunicationUi.Button("diagnostics_settings",(_,_)=>new DiagnosticSettingsWindow(Syvania.Client.Infrastructure.WindowsDiagnosticReporting.Current){Owner=this}.ShowDialog()));actions.Children.Add(CommunicationUi.Button("help",(_,_)=>HelpCenterWindow.ShowFor(this,"communication",false)));top.Children.Add(actions);_surface.Children.Add(top);
 // Previous steps back 50 and clamps at 0, so offset 30 becomes 0 and offset 120 becomes 70. Next
 // moves only when the server reported a next offset.
 _companyPrevious=CommunicationUi.Button("previous",async(_,_)=>{_companyOffset=Math.Max(0,_companyOffset-50);await Run(Refresh);});_companyNext=CommunicationUi.Button("next",async(_,_)=>{if(_companyAfter is{} v){_companyOffset=v;await Run(Refresh);}});_supportPrevious=CommunicationUi.Button("previous",async(_,_)=>{_supportOffset=Math.Max(0,_supportOffset-50);await Run(Refresh);});_supportNext=CommunicationUi.Button("next",async(_,_)=>{if(_supportAfter is{} v){_supportOffset=v;await Run(Refresh);}});_connectionsPrevious=CommunicationUi.Button("previous",async(_,_)=>{_connectionOffset=Math.Max(0,_connectionOffset-50);await Run(Refresh);});_connectionsNext=CommunicationUi.Button("next",async(_,_)=>{if(_connectionAfter is{} v){_connectionOffset=v;await Run(Refresh);}});_companyTab=ThreadTab("companies",_company,_companyPrevious,_companyNext,"companyHint");_tabs.Items.Add(_companyTab);_tabs.Items.Add(ThreadTab("support",_support,_supportPrevious,_supportNext,"supportHint"));
 // New search results clear the combo selection, so Invite stays disabled until a company is
 // picked again.
 var search=new StackPanel();search.Children.Add(CommunicationUi.Text(CommunicationUi.T("companyHint"),14));search.Children.Add(CommunicationUi.Text(CommunicationUi.T("search_companies"),14));var searchRow=new WrapPanel();searchRow.Children.Add(_search);_searchButton=CommunicationUi.Button("search",async(_,_)=>await Run(async()=>{_results.ItemsSource=await _transport.SearchCommunicationCompaniesAsync(_search.Text.Trim(),_cancel.Token);_results.SelectedIndex=-1;}));searchRow.Children.Add(_searchButton);searchRow.Children.Add(_results);
 _invite=CommunicationUi.Button("invite",async(_,_)=>await Connection(ConnectionAction.Invite));searchRow.Children.Add(_invite);search.Children.Add(searchRow);var actionRow=new WrapPanel();_accept=CommunicationUi.Button("accept",async(_,_)=>await Connection(ConnectionAction.Accept));_decline=CommunicationUi.Button("decline",async(_,_)=>await Connection(ConnectionAction.Decline));_revoke=CommunicationUi.Button("revoke",async(_,_)=>await Connection(ConnectionAction.Revoke));_block=CommunicationUi.Button("block",async(_,_)=>await Connection(ConnectionAction.Block));foreach(var b in new[]{_accept,_decline,_revoke,_block,_connectionsPrevious,_connectionsNext})actionRow.Children.Add(b);_connectionsTab=new TabItem{Header=CommunicationUi.T("contacts"),Content=Layout(search,_connections,actionRow)};_tabs.Items.Add(_connectionsTab);Grid.SetRow(_tabs,1);_surface.Children.Add(_tabs);
 var state=new StackPanel();state.Children.Add(_state);state.Children.Add(CommunicationUi.Text(CommunicationUi.T("foreground_only"),12));Grid.SetRow(state,2);_surface.Children.Add(state);Content=_surface;
// The first load is not silent, so the surface is disabled meanwhile. Polling starts only if the
// window was not closed during that load. Timer ticks skip when the window is inactive, disabled
// or busy, and they run silently so the user is not locked out.
_company.MouseDoubleClick+=async(_,__)=>await OpenSelected(_company);_support.MouseDoubleClick+=async(_,__)=>await OpenSelected(_support);_company.KeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;await OpenSelected(_company);}};_support.KeyDown+=async(_,e)=>{if(e.Key==Key.Enter){e.Handled=true;await OpenSelected(_support);}};_connections.SelectionChanged+=(_,__)=>UpdateActions();_results.SelectionChanged+=(_,__)=>UpdateActions();Loaded+=async(_,__)=>{await Run(Refresh);if(!_closed)_poll.Start();};_poll.Tick+=async(_,__)=>{if(IsActive&&IsEnabled&&!_busy)await Run(Refresh,true);};Closed+=(_,__)=>{_closed=true;_poll.Stop();_cancel.Cancel();};UpdateActions();}

static Grid Layout(UIElement top,UIElement middle,UIElement footer){var g=new Grid{Margin=new(10)};g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition());g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.Children.Add(top);Grid.SetRow(middle,1);g.Children.Add(middle);Grid.SetRow(footer,2);g.Children.Add(footer);return g;}
TabItem ThreadTab(string key,DataGrid grid,Button previous,Button next,string hint){var row=new WrapPanel();row.Children.Add(CommunicationUi.Button("open",async(_,_)=>await OpenSelected(grid)));row.Children.Add(previous);row.Children.Add(next);return new TabItem{Header=CommunicationUi.T(key),Content=Layout(CommunicationUi.Text(CommunicationUi.T(hint),14),grid,row)};}
/// <summary>
/// A call made while another operation runs, or after close, returns at once, so clicks during a
/// refresh are dropped, not queued. Cancellation after close is swallowed. Only errors other than
/// CommunicationException and cancellation are logged. The finally block always clears _busy and
/// re-evaluates the buttons.
/// </summary>
async Task Run(Func<Task> action,bool silent=false){if(_busy||_closed)return;_busy=true;if(!silent){_surface.IsEnabled=false;_state.Text=CommunicationUi.T("loading");}try{await action();if(!_closed)_state.Text=CommunicationUi.T("online")+" · "+CommunicationUi.Date(DateTime.UtcNow);}catch(OperationCanceledException)when(_closed){}catch(Exception ex){if(!_closed){if(ex is not CommunicationException and not OperationCanceledException)Syvania.Client.Infrastructure.ApplicationDiagnostics.LogException("Communication operation failed",ex);_state.Text=CommunicationUi.Error(ex);if(ex is CommunicationException&&ex.Message=="denied"){_company.ItemsSource=_support.ItemsSource=_connections.ItemsSource=_results.ItemsSource=null;_access=null;_overview.Text="";_poll.Stop();}}}finally{_busy=false;if(!_closed){_surface.IsEnabled=true;UpdateActions();}}}
/// <summary>
/// The calls run one after another on the shared token. Support threads are always fetched, while
/// company threads and connections are fetched only when permitted and otherwise become empty
/// lists. If the window closed during the awaits, nothing is applied. When the selected tab (index
/// 0 company, 2 connections) becomes hidden, selection moves to support, index 1.
/// </summary>
async Task Refresh(){var access=await _transport.GetCommunicationOverviewAsync(_cancel.Token);var support=await _transport.GetCommunicationThreadsAsync(true,_supportOffset,_cancel.Token);var company=access.CanUseCompanyChat?await _transport.GetCommunicationThreadsAsync(false,_companyOffset,_cancel.Token):null;var connections=access.CanManageConnections?await _transport.GetCommunicationConnectionsAsync(_connectionOffset,_cancel.Token):null;if(_closed)return;_access=access;_overview.Text=access.CompanyName+" · "+CommunicationUi.T("unread")+": "+access.UnreadThreads;_connectionsTab.Header=CommunicationUi.T("contacts")+(access.PendingInvitations>0?" ("+access.PendingInvitations+")":"");_companyTab.Visibility=access.CanUseCompanyChat?Visibility.Visible:Visibility.Collapsed;_connectionsTab.Visibility=access.CanManageConnections?Visibility.Visible:Visibility.Collapsed;if(_tabs.SelectedIndex==0&&!access.CanUseCompanyChat||_tabs.SelectedIndex==2&&!access.CanManageConnections)_tabs.SelectedIndex=1;Preserve(_support,support.Items.Select(x=>new ThreadView(x)).ToArray(),x=>x.Item.Id);Preserve(_company,company?.Items.Select(x=>new ThreadView(x)).ToArray()??[],x=>x.Item.Id);Preserve(_connections,connections?.Items.Select(x=>new ConnectionView(x)).ToArray()??[],x=>x.Item.Id);_supportAfter=support.NextOffset;_companyAfter=company?.NextOffset;_connectionAfter=connections?.NextOffset;_supportNext.IsEnabled=_supportAfter.HasValue;_supportPrevious.IsEnabled=_supportOffset>0;_companyNext.IsEnabled=_companyAfter.HasValue;_companyPrevious.IsEnabled=_companyOffset>0;_connectionsNext.IsEnabled=_connectionAfter.HasValue;_connectionsPrevious.IsEnabled=_connectionOffset>0;}
/// <summary>
/// Remembers the selected row's Id, swaps in the new items and reselects the row with that Id. If
/// the row is no longer on the page, FirstOrDefault yields null and the selection clears.
/// </summary>
static void Preserve<T>(DataGrid grid,T[] items,Func<T,Guid> id){var selected=grid.SelectedItem is T selectedItem?(Guid?)id(selectedItem):null;grid.ItemsSource=items;grid.SelectedItem=items.FirstOrDefault(x=>id(x)==selected);}
/// <summary>
/// Every connection control needs CanManageConnections and an idle window. Invite accepts either a
/// picked search result or a selected connection that CanInvite. Decline shares Accept's condition,
/// and Revoke applies to pending or accepted connections.
/// </summary>
void UpdateActions(){var manage=_access?.CanManageConnections==true&&!_busy;var connection=(_connections.SelectedItem as ConnectionView)?.Item;_search.IsEnabled=_searchButton.IsEnabled=_results.IsEnabled=manage;_invite.IsEnabled=manage&&(_results.SelectedItem is CommunicationCompany||connection?.CanInvite==true);_accept.IsEnabled=manage&&connection?.CanAccept==true;_decline.IsEnabled=manage&&connection?.CanAccept==true;_revoke.IsEnabled=manage&&connection?.Status is ConnectionStatus.Pending or ConnectionStatus.Accepted;_block.IsEnabled=manage&&connection?.CanBlock==true;}
/// <summary>
/// For Invite, a picked search result wins over the selected connection. Revoke and Block need a
/// confirmation whose default button is No.
/// </summary>
async Task Connection(ConnectionAction action){if(_busy||_access?.CanManageConnections!=true)return;var connection=(_connections.SelectedItem as ConnectionView)?.Item;var target=action==ConnectionAction.Invite&&_results.SelectedItem is CommunicationCompany company?company.Id:connection?.OtherCompanyId;if(target is null)return;if(action is ConnectionAction.Revoke or ConnectionAction.Block&&MessageBox.Show(this,CommunicationUi.T(action==ConnectionAction.Block?"block_confirm":"revoke_confirm"),Title,MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
 // The expected revision comes from the selected connection only when it is the target company,
 // otherwise it is 0. A command with the same action, target and revision keeps its Guid, so
 // retrying after a failed save resends the same id. Any change creates a new one.
 var revision=connection is not null&&connection.OtherCompanyId==target?connection.Revision:0;if(_pendingConnection is not {} attempt||attempt.Action!=action||attempt.OtherCompanyId!=target||attempt.ExpectedRevision!=revision)_pendingConnection=new(Guid.NewGuid(),action,target.Value,revision);
 // Refresh is awaited directly because Run already holds _busy, and a nested Run(Refresh) would
 // return without doing anything. _pendingConnection is cleared only after the save succeeds.
 await Run(async()=>{await _transport.SaveCommunicationConnectionAsync(_pendingConnection,_cancel.Token);_pendingConnection=null;_results.SelectedIndex=-1;await Refresh();});}
/// <summary>
/// The thread opens as a modal dialog, and the lists reload after it closes so changes made there
/// appear.
/// </summary>
async Task OpenSelected(DataGrid grid){if(_busy||grid.SelectedItem is not ThreadView view)return;new CommunicationThreadWindow(_transport,view.Item.Id){Owner=this}.ShowDialog();await Run(Refresh);}
/// <summary>
/// Requires a loaded overview. The new thread opens only if the ticket dialog returned true with a
/// ThreadId, and the lists refresh either way.
/// </summary>
async Task NewTicket(){if(_busy||_access is null)return;var window=new CommunicationTicketWindow(_transport){Owner=this};if(window.ShowDialog()==true&&window.ThreadId is {} id)new CommunicationThreadWindow(_transport,id){Owner=this}.ShowDialog();await Run(Refresh);} }
