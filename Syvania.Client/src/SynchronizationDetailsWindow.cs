/*
 * Builds a WPF window that shows synchronization detail rows in a two-column grid, with a summary
 * line, an explanation box and Open, Retry and Close buttons. All data comes through
 * caller-supplied callbacks. A one-second timer, started on Loaded and stopped on Closed, calls
 * Refresh. Refresh re-reads the summary and rows and rebinds the grid only when the rows changed,
 * keeping the selection where it can. SelectRecord then fills the explanation box and enables or
 * disables Open for the chosen row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Syvania.Core.Services;
namespace Syvania.Client;
/// <summary>
/// When canRetryNow is supplied it is asked on every check, so retry availability can change while
/// the window is open; otherwise the fixed canRetry value is used throughout.
/// </summary>
public sealed class SynchronizationDetailsWindow:Window{private readonly Func<IReadOnlyList<SynchronizationDetailRow>> _read;private readonly Func<string> _summary;private readonly TextBlock _summaryText=new(){TextWrapping=TextWrapping.Wrap};private readonly string _language;private readonly Func<bool> _canRetry;private readonly DispatcherTimer _refreshTimer;private bool _retrying;public DataGrid Records{get;}=new();public TextBox Explanation{get;}=new();public Button OpenRecordButton{get;}=new();public Button RetryButton{get;}=new();public SynchronizationDetailsWindow(string language,Func<string> summary,Func<IReadOnlyList<SynchronizationDetailRow>> read,Func<Task> retry,Action<SynchronizationDetailRow> open,bool canRetry,Func<bool>? canRetryNow=null){_language=language;_read=read;_summary=summary;_canRetry=canRetryNow??(()=>canRetry);
_refreshTimer=new(){Interval=TimeSpan.FromSeconds(1)};
_refreshTimer.Tick+=(_,_)=>Refresh();Loaded+=(_,_)=>_refreshTimer.Start();Closed+=(_,_)=>_refreshTimer.Stop();
Title=T("title");Width=860;Height=640;MinWidth=540;MinHeight=430;MaxWidth=SystemParameters.WorkArea.Width;MaxHeight=SystemParameters.WorkArea.Height;WindowStartupLocation=WindowStartupLocation.CenterOwner;
// Only "ar" and "ar-EG" switch the layout to right-to-left. The resource references let the
// brushes follow whatever resources are in scope rather than fixed colours.
FlowDirection=language is"ar"or"ar-EG"?FlowDirection.RightToLeft:FlowDirection.LeftToRight;SetResourceReference(BackgroundProperty,"AppBackgroundBrush");SetResourceReference(ForegroundProperty,"PrimaryTextBrush");var g=new Grid{Margin=new(18)};foreach(var height in new[]{GridLength.Auto,new(1,GridUnitType.Star),new(1,GridUnitType.Star),GridLength.Auto})g.RowDefinitions.Add(new(){Height=height});
_summaryText.Margin=new(0,0,0,10);g.Children.Add(_summaryText);
Records.IsReadOnly=true;Records.AutoGenerateColumns=false;Records.CanUserAddRows=false;Records.SelectionMode=DataGridSelectionMode.Single;Records.MinHeight=90;Records.HeadersVisibility=DataGridHeadersVisibility.Column;Records.MinColumnWidth=180;
var textStyle=new Style(typeof(TextBlock));textStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap));textStyle.Setters.Add(new Setter(MarginProperty,new Thickness(6,4,6,4)));
Records.Columns.Add(new DataGridTextColumn{Header=T("item"),Binding=new System.Windows.Data.Binding("Item"),Width=new(1,DataGridLengthUnitType.Star)});Records.Columns.Add(new DataGridTextColumn{Header=T("status"),Binding=new System.Windows.Data.Binding("Status"),Width=new(1,DataGridLengthUnitType.Star)});foreach(var column in Records.Columns)((DataGridTextColumn)column).ElementStyle=textStyle;
// Both columns get an equal fixed width of at least 180, replacing the star widths after the first
// resize. For example, a 424-wide grid gives (424-24)/2 = 200 each, while a 300-wide grid gives
// 138, which is raised to 180.
Records.SizeChanged+=(_,e)=>{var width=Math.Max(180,(e.NewSize.Width-24)/2);foreach(var column in Records.Columns)column.Width=new(width);};Grid.SetRow(Records,1);g.Children.Add(Records);
Explanation.IsReadOnly=true;Explanation.TextWrapping=TextWrapping.Wrap;Explanation.VerticalScrollBarVisibility=ScrollBarVisibility.Auto;Explanation.Margin=new(0,10,0,10);Grid.SetRow(Explanation,2);g.Children.Add(Explanation);
var actions=new WrapPanel();OpenRecordButton.Content=T("open");OpenRecordButton.Margin=new(0,0,8,4);RetryButton.Content=T("retry");RetryButton.IsEnabled=canRetry;RetryButton.Margin=new(0,0,8,4);var close=new Button{Content=T("close"),IsCancel=true,Margin=new(0,0,0,4)};actions.Children.Add(OpenRecordButton);actions.Children.Add(RetryButton);actions.Children.Add(close);Grid.SetRow(actions,3);g.Children.Add(actions);Content=g;
Records.SelectionChanged+=(_,_)=>SelectRecord();
OpenRecordButton.Click+=(_,_)=>{if(Records.SelectedItem is SynchronizationDetailRow row)open(row);};
// The _retrying flag stops a second click from starting another retry while one is awaited.
// Refresh runs only if retry completes. The finally block clears the flag and re-enables the
// button even when retry throws, but the exception still leaves the handler.
RetryButton.Click+=async(_,_)=>{if(_retrying||!_canRetry())return;_retrying=true;RetryButton.IsEnabled=false;try{await retry();Refresh();}finally{_retrying=false;RetryButton.IsEnabled=_canRetry();}};close.Click+=(_,_)=>Close();Refresh();}
private string T(string key)=>SynchronizationStatusText.Get(key,_language);
/// <summary>
/// The Retry button state is recomputed on every refresh, so it reflects the current value of
/// _canRetry.
/// </summary>
public void Refresh(){_summaryText.Text=_summary();RetryButton.IsEnabled=!_retrying&&_canRetry();var rows=_read();
// Rows are compared with the row type's own Equals. An unchanged list is not rebound, which keeps
// the user's selection and scroll position across timer ticks. After a rebind, the previous
// selection is looked up by Item and Reference. If it is not found, the first row is selected, or
// nothing when the list is empty.
if(Records.ItemsSource is not IReadOnlyList<SynchronizationDetailRow> current||!current.SequenceEqual(rows)){var selected=Records.SelectedItem as SynchronizationDetailRow;Records.ItemsSource=rows;Records.SelectedItem=rows.FirstOrDefault(row=>row.Item==selected?.Item&&row.Reference==selected.Reference)??rows.FirstOrDefault();SelectRecord();}}
/// <summary>
/// Open is enabled only when there is a PropertyUnitId or a non-empty Target. Empty
/// technical-detail or reference sections are left out of the explanation text, and with no row
/// selected the summary is shown instead.
/// </summary>
private void SelectRecord(){var row=Records.SelectedItem as SynchronizationDetailRow;OpenRecordButton.IsEnabled=row is not null&&(row.PropertyUnitId is not null||row.Target.Length>0);Explanation.Text=row is null?_summary():row.Item+"\n"+row.Status+(row.TechnicalDetail.Length==0?"":"\n\n"+T("technical")+"\n"+row.TechnicalDetail)+(row.Reference.Length==0?"":"\n\n"+T("reference")+": "+row.Reference)+"\n\n"+T("reason")+"\n"+row.Reason;}}
