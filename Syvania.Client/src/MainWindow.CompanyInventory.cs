/*
 * Shows a company's inventory in a window by paging project previews from the server, flattening
 * every project's units into grid rows, and narrowing them with a project picker and a search box.
 * Selecting a row fills a details pane and, when the session and unit allow it, enables an edit
 * form that writes the changed unit back and then reloads. The _busy flag, the session user
 * captured at construction and the _stop token tie loading, editing and closing together.
 */
namespace Syvania.Client;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

/// <summary>
/// The edit button is only placed in the toolbar when the window is not read-only. Closing cancels
/// any running load and drops all shown data. The callback given to WorkspaceUi.Guard also wipes
/// the grid, picker and details and shows the error text.
/// </summary>
public sealed class CompanyInventoryPreviewWindow:Window { readonly SyvaniaServerClient _client;readonly Guid _company,_actor;readonly string _language;readonly bool _readOnly;readonly DataGrid _grid;readonly ComboBox _projects; readonly TextBox _search;readonly TextBlock _status;readonly TextBox _details;readonly CancellationTokenSource _stop=new();readonly Button _edit;Row[]_rows=Array.Empty<Row>();bool _busy; string T(string key)=>PlatformWorkspaceText.Get(key,_language);string F(string key)=>PrivateInventoryFieldText.Get(key,_language);public CompanyInventoryPreviewWindow(SyvaniaServerClient client,Guid company,string name,string language,bool readOnly=false){_client=client;_company=company;_language=language;_readOnly=readOnly;_actor=AppSession.UserId;WorkspaceUi.Setup(this,$"{T("inventory")} · {name}",language);_grid=WorkspaceUi.Grid();_projects=new ComboBox{MinWidth=250,Margin=new(0,0,8,8),DisplayMemberPath=nameof(ProjectChoice.Name)};_search=new TextBox{MinWidth=200,Margin=new(0,0,8,8)};_status=new(){TextWrapping=TextWrapping.Wrap};_details=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};var root=new DockPanel{Margin=new(16)};var top=new StackPanel();top.Children.Add(new TextBlock{Text=T("scope"),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,10)});var tools=new WrapPanel();tools.Children.Add(_projects);tools.Children.Add(_search);_search.ToolTip=T("search");tools.Children.Add(WorkspaceUi.Button(T("refresh"),async()=>await Reload()));tools.Children.Add(WorkspaceUi.Button(ResaleDraftText.Get("title",language),()=>new ResaleDraftsWindow(client,company,language,readOnly){Owner=this}.ShowDialog()));_edit=WorkspaceUi.Button(T("edit"),async()=>await EditAsync());_edit.IsEnabled=false;if(!readOnly)tools.Children.Add(_edit);top.Children.Add(tools);top.Children.Add(_status);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);var grid=new Grid();grid.RowDefinitions.Add(new(){Height=new(3,GridUnitType.Star)});grid.RowDefinitions.Add(new(){Height=new(2,GridUnitType.Star)});WorkspaceUi.Column(_grid,T("project"),"ProjectName",200);WorkspaceUi.Column(_grid,F("UnitNumber"),"Unit.UnitNumber",100);WorkspaceUi.Column(_grid,F("Building"),"Unit.Building",90);WorkspaceUi.Column(_grid,F("PropertyType"),"Type",110);WorkspaceUi.Column(_grid,F("Status"),"Status",115);WorkspaceUi.Column(_grid,F("Price"),"Price",160);WorkspaceUi.Column(_grid,F("LivingAreaSquareMeters"),"Living",145);WorkspaceUi.Column(_grid,F("GrossAreaSquareMeters"),"Gross",145);grid.Children.Add(_grid);Grid.SetRow(_details,1);_details.Margin=new(0,10,0,0);grid.Children.Add(_details);root.Children.Add(grid);Content=root;_projects.SelectionChanged+=delegate{Filter();};_search.TextChanged+=delegate{Filter();};_grid.SelectionChanged+=delegate{_details.Text=_grid.SelectedItem is Row r?WorkspaceUi.Details(r.Unit,language):"";_edit.IsEnabled=_grid.SelectedItem is Row x&&MayEdit(x);};Loaded+=async delegate{await Reload();};Closed+=delegate{_stop.Cancel();_rows=Array.Empty<Row>();_grid.ItemsSource=null;_details.Clear();};WorkspaceUi.Guard(this,_actor,()=>{_rows=Array.Empty<Row>();_grid.ItemsSource=null;_projects.ItemsSource=null;_details.Clear();_edit.IsEnabled=false;_status.Text=T("error");});}
 /// <summary>
 /// A row is editable only while no load is running, the session user is still the one who opened
 /// the window and access is current. The project must be editable and not blocked, and the unit
 /// must be neither sold nor reserved.
 /// </summary>
 bool MayEdit(Row r)=>!_readOnly&&!_busy&&AppSession.UserId==_actor&&AppSession.HasCurrentAccess&&r.Project.CanEdit&&!r.Project.IsBlocked&&r.Unit.Status is not(Syvania.Core.Enums.PropertyStatus.Sold or Syvania.Core.Enums.PropertyStatus.Reserved);
 /// <summary>
 /// A null picker Id, as on the "all" entry, keeps every project. An empty trimmed query matches
 /// all rows. Otherwise the query is matched case-insensitively against project name, unit number
 /// and building joined by spaces.
 /// </summary>
 void Filter(){var id=((ProjectChoice?)_projects.SelectedItem)?.Id;var q=_search.Text.Trim();_grid.ItemsSource=_rows.Where(r=>(id==null||r.Project.Id==id)&&(q.Length==0||(r.ProjectName+" "+r.Unit.UnitNumber+" "+r.Unit.Building).Contains(q,StringComparison.CurrentCultureIgnoreCase))).ToArray();}
 /// <summary>
 /// Each page must belong to this company, hold at most 10 projects, and carry a NextOffset of
 /// exactly offset+10 or none; for example, pages at offsets 0 and 10 require the second to point
 /// to 20. A repeated project Id rejects the whole load. Paging stops when NextOffset is absent.
 /// Only offsets up to 100000 are requested, and running past that counts as failure. Access is
 /// rechecked before each page and after the last. The shown time comes from the first page. A
 /// cancellation leaves the window empty without an error message, while any other failure shows
 /// the error text.
 /// </summary>
 async Task Reload(){if(_busy)return;_busy=true;_rows=Array.Empty<Row>();_grid.ItemsSource=null;_projects.ItemsSource=null;_details.Clear();_edit.IsEnabled=false;_status.Text=T("loading");try{var projects=new List<CompanyInventoryPreviewProject>();var ids=new HashSet<Guid>();var offset=0;var done=false;DateTimeOffset?at=null;do{if(!AppSession.HasCurrentAccess||AppSession.UserId!=_actor)throw new UnauthorizedAccessException();var page=await _client.GetCompanyInventoryPreviewAsync(_company,offset,_stop.Token);if(page.CompanyId!=_company||page.Projects==null||page.Projects.Count>10||page.NextOffset is int n&&n!=offset+10)throw new InvalidOperationException();at??=page.RetrievedAtUtc;foreach(var p in page.Projects){if(!ids.Add(p.Id))throw new InvalidOperationException();projects.Add(p);}if(page.NextOffset is int next)offset=next;else done=true;}while(!done&&offset<=100000);if(!done)throw new InvalidOperationException();if(!AppSession.HasCurrentAccess||AppSession.UserId!=_actor)throw new UnauthorizedAccessException();_rows=projects.SelectMany(p=>p.Data.Units.Select(u=>new Row(p,u,_language))).ToArray();_projects.ItemsSource=new[]{new ProjectChoice(null,T("all"))}.Concat(projects.OrderBy(p=>p.Data.Name).Select(p=>new ProjectChoice(p.Id,$"{p.Data.Name} ({p.Data.Units.Count})"))).ToArray();_projects.SelectedIndex=0;Filter();_status.Text=string.Format(T("summary"),projects.Count,_rows.Length,_rows.Count(r=>!r.Project.IsBlocked&&r.Unit.Status==Syvania.Core.Enums.PropertyStatus.Available),at?.ToLocalTime().ToString("g"));}catch(OperationCanceledException){}catch{_rows=Array.Empty<Row>();_grid.ItemsSource=null;_projects.ItemsSource=null;_status.Text=T("error");}finally{_busy=false;}}
 /// <summary>
 /// Fields are prefilled with current-culture formatting, and the values entered are read back with
 /// decimal.Parse. A blank gross area is sent as null, and the currency code is trimmed and
 /// upper-cased. The unit's revision from the project preview is sent with the edit. The window
 /// reloads once the form closes, whether or not anything was saved.
 /// </summary>
 async Task EditAsync(){if(_grid.SelectedItem is not Row r||!MayEdit(r))return;var form=new Dictionary<string,string>{["Price"]=r.Unit.Price.ToString(System.Globalization.CultureInfo.CurrentCulture),["CurrencyCode"]=r.Unit.CurrencyCode,["LivingAreaSquareMeters"]=r.Unit.LivingAreaSquareMeters.ToString(System.Globalization.CultureInfo.CurrentCulture),["GrossAreaSquareMeters"]=r.Unit.GrossAreaSquareMeters?.ToString(System.Globalization.CultureInfo.CurrentCulture)??"",["ViewDescription"]=r.Unit.ViewDescription,["Notes"]=r.Unit.Notes,["reason"]=""};new WorkspaceFormWindow(T("edit"),T("editHint"),_language,form,k=>k=="reason"?T(k):F(k),async v=>await _client.WorkspacePutAsync($"companies/{_company:D}/units",new WorkspaceUnitEdit(r.Unit.Id,r.Project.UnitRevisions[r.Unit.Id],decimal.Parse(v["Price"]),v["CurrencyCode"].Trim().ToUpperInvariant(),decimal.Parse(v["LivingAreaSquareMeters"]),string.IsNullOrWhiteSpace(v["GrossAreaSquareMeters"])?null:decimal.Parse(v["GrossAreaSquareMeters"]),v["ViewDescription"],v["Notes"],v["reason"]))){Owner=this}.ShowDialog();await Reload();}
 /// <summary>
 /// An available unit in a blocked project is shown with the Blocked status text. Living area shows
 /// a dash when it is zero or less, and gross area shows a dash when it has no value.
 /// </summary>
 sealed record ProjectChoice(Guid? Id,string Name);sealed record Row(CompanyInventoryPreviewProject Project,global::Syvania.Core.Synchronization.PrivateUnitData Unit,string Language){public string ProjectName=>Project.Data.Name;public string Type=>PrivateInventoryFieldText.Get("PropertyType."+Unit.PropertyType,Language);public string Status=>PrivateInventoryFieldText.Get("PropertyStatus."+(Project.IsBlocked&&Unit.Status==Syvania.Core.Enums.PropertyStatus.Available?Syvania.Core.Enums.PropertyStatus.Blocked:Unit.Status),Language);public string Price=>Unit.Price.ToString("N2")+" "+Unit.CurrencyCode;public string Living=>Unit.LivingAreaSquareMeters>0?Unit.LivingAreaSquareMeters.ToString("N2")+" m²":"—";public string Gross=>Unit.GrossAreaSquareMeters is decimal g?g.ToString("N2")+" m²":"—";}}
