/*
 * Two WPF dialogs for editing workspace data through SyvaniaServerClient. WorkspaceFormWindow
 * builds a form from a key-to-value dictionary, using a ComboBox for keys that have choices and a
 * TextBox for the rest. On save it reads every field back into a new dictionary and passes it to a
 * caller-supplied async callback. WorkspaceDraftWindow feeds a draft into that form and writes the
 * edited copy to "drafts". WorkspaceAssignmentWindow loads employees and companies, fetches the
 * selected employee's grants, and puts a none/read/write permission for one company to
 * "assignments".
 */
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Client.Security;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client;

internal class WorkspaceFormWindow : Window
{
    /// <summary>
    /// Item type for the ComboBoxes, so the list can show Label while SelectedValue returns Value.
    /// </summary>
    private sealed record Choice(string Value, string Label);
    public WorkspaceFormWindow(string title, string hint, string language, Dictionary<string, string> values, Func<string, string> label, Func<Dictionary<string, string>, Task> save, Dictionary<string, (string Value, string Label)[]>? choices = null, bool readOnly = false)
    {
        WorkspaceUi.Setup(this, title, language);
        // Caps the width at 730 after Setup, but keeps any smaller width it set.
        Width = Math.Min(730,Width);
        var fields=new Dictionary<string,Func<string>>();
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,14) });
        foreach (var (key,current) in values)
        {
            panel.Children.Add(new TextBlock
            {
                Text = label(key),
                Margin = new Thickness(0, 6, 0, 4)
            });
            // A key gets a ComboBox only if choices has an entry for it; every other key gets a
            // TextBox.
            if (choices?.TryGetValue(key, out var options) == true)
            {
                var box = new ComboBox
                {
                    ItemsSource = options.Select(o => new Choice(o.Value, o.Label)).ToArray(),
                    DisplayMemberPath = nameof(Choice.Label),
                    SelectedValuePath = nameof(Choice.Value),
                    SelectedValue = current,
                    MinHeight = 32
                };
                box.IsEnabled = !readOnly;
                panel.Children.Add(box);
                // An empty selection is read back as "", so the saved dictionary never holds null.
                fields[key] = () => box.SelectedValue?.ToString() ?? "";
            }
            else{
                var box = new TextBox
                {
                    Text = current,
                    MinHeight = key == "Notes" ? 110 : 32,
                    MaxLength = key == "Notes" ? 4000 : 500,
                    AcceptsReturn = key == "Notes",
                    TextWrapping = TextWrapping.Wrap
                };
                box.IsReadOnly = readOnly;
                panel.Children.Add(box);
                fields[key] = () => box.Text;
            }
        }
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Shared by SaveAsync and the Closing handler, so the window cannot close while a save is
        // running.
        bool busy=false;
        async void SaveAsync()
        {
            if (busy) return;
            busy = true;
            actions.IsEnabled=false;
            // busy is cleared before DialogResult is set, so the Closing handler does not cancel
            // the close that follows a successful save. If save throws, the window stays open and
            // shows the error text.
            try { await save(fields.ToDictionary(x=>x.Key,x=>x.Value())); busy = false; DialogResult = true; }
            catch { status.Text = PlatformWorkspaceText.Get("error", language); }
            finally
            {
                busy = false;
                actions.IsEnabled = true;
            }
        }
        // The button is always created, but it is added only for editable forms.
        var saveButton = WorkspaceUi.Button(PlatformWorkspaceText.Get("save",language), SaveAsync);
        if (!readOnly)
        {
            actions.Children.Add(saveButton);
        }
        actions.Children.Add(WorkspaceUi.Button(PlatformWorkspaceText.Get("close",language), Close));
        panel.Children.Add(status);panel.Children.Add(actions);
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}

internal sealed class WorkspaceDraftWindow : WorkspaceFormWindow
{
    /// <summary>
    /// A null draft becomes a new draft with a fresh Guid, the current session user, empty text
    /// fields, the Developer type and the "Draft" status.
    /// </summary>
    public WorkspaceDraftWindow(SyvaniaServerClient client, string language, WorkspaceDraft?draft,bool admin) : this(client,language,draft??new(Guid.NewGuid(),AppSession.UserId,"",CompanyType.Developer,"","","","Draft",0),admin,true) {}
    /// <summary>
    /// CompanyType is held in the form as its integer string and parsed back with int.Parse on
    /// save, and PlatformOperator is left out of the choices. Status takes its label from
    /// PrivateInventoryFieldText and every other key from PlatformWorkspaceText. The form is
    /// read-only for non-admins and for drafts that already have a WorkspaceCompanyId.
    /// </summary>
    public WorkspaceDraftWindow(SyvaniaServerClient client, string language, WorkspaceDraft d, bool admin, bool read) : base(PlatformWorkspaceText.Get("drafts",language),PlatformWorkspaceText.Get("draftsHint",language),language,new(){[nameof(d.CompanyName)]=d.CompanyName,[nameof(d.CompanyType)]=((int)d.CompanyType).ToString(),[nameof(d.ContactName)]=d.ContactName,[nameof(d.Email)]=d.Email,[nameof(d.Notes)]=d.Notes,[nameof(d.Status)]=d.Status},k=>k==nameof(d.Status)?PrivateInventoryFieldText.Get(k,language):PlatformWorkspaceText.Get(k,language),v=>client.WorkspacePutAsync("drafts",d with{CompanyName=v[nameof(d.CompanyName)],CompanyType=(CompanyType)int.Parse(v[nameof(d.CompanyType)]),ContactName=v[nameof(d.ContactName)],Email=v[nameof(d.Email)],Notes=v[nameof(d.Notes)],Status=v[nameof(d.Status)]}),new(){[nameof(d.CompanyType)]=Enum.GetValues<CompanyType>().Where(t=>t!=CompanyType.PlatformOperator).Select(t=>(((int)t).ToString(),PlatformWorkspaceText.Get(t.ToString(),language))).ToArray(),[nameof(d.Status)]=new[]{"Draft","Contacted","Approved","Rejected"}.Select(s=>(s,PlatformWorkspaceText.Get(s,language))).ToArray()},(!admin)||d.WorkspaceCompanyId!=null) { }
}

internal sealed class WorkspaceAssignmentWindow : Window
{
    /// <summary>
    /// grants holds the selected employee's assignments. grantsLoaded stays false until they are
    /// fetched, which blocks saving against an empty or stale list.
    /// </summary>
    private bool busy, grantsLoaded; private readonly ComboBox users,companies; private readonly StackPanel panel; private WorkspaceAssignment[] grants=[]; private readonly ComboBox permission;private readonly TextBlock status;
    public WorkspaceAssignmentWindow(SyvaniaServerClient client, string language)
    {
        WorkspaceUi.Setup(this, PlatformWorkspaceText.Get("assignments",language),language);
        Width = Math.Min(750,Width);
        panel = new() { Margin = new(18) };
        users = new() { DisplayMemberPath = "Name", Margin = new(0,10,0,10) }; companies = new() { DisplayMemberPath = "Name", Margin = new(0,10,0,10) };
        // The selected index is the permission level: 0 none, 1 read, 2 write.
        permission=new(){ItemsSource=new[]{PlatformWorkspaceText.Get("none",language),PlatformWorkspaceText.Get("read",language),PlatformWorkspaceText.Get("write",language)},SelectedIndex=0};
        status=new(){TextWrapping=TextWrapping.Wrap};
        panel.Children.Add(new TextBlock { Text=PlatformWorkspaceText.Get("grantHint",language),TextWrapping=TextWrapping.Wrap});
        panel.Children.Add(new TextBlock {Text=PlatformWorkspaceText.Get("employee",language)}); panel.Children.Add(users); panel.Children.Add(new TextBlock{Text=PlatformWorkspaceText.Get("CompanyName",language)}); panel.Children.Add(companies); panel.Children.Add(permission); panel.Children.Add(status);
        var save=WorkspaceUi.Button(PlatformWorkspaceText.Get("save",language),async()=>{
            if(busy||!grantsLoaded||users.SelectedItem is not WorkspaceEmployee user||companies.SelectedItem is not WorkspaceCompany company)return;busy=true;panel.IsEnabled=false;
            try{
                // SingleOrDefault throws if two grants share a company, and the catch then shows
                // the error text.
                var current=grants.SingleOrDefault(g=>g.CompanyId==company.Id);
                // Index 2 sets the first flag, and any index above 0 sets the second. The revision
                // comes from the existing grant for this company, or 0 if there is none.
                await client.WorkspacePutAsync("assignments",new WorkspaceAssignment(user.Id,company.Id,permission.SelectedIndex==2,permission.SelectedIndex>0,current?.Revision??0));
                // Refetching the grants means the next save for this employee sends the server's
                // current revision.
                grants=await client.WorkspaceGetAsync<WorkspaceAssignment[]>($"assignments/{user.Id:D}");status.Text=PlatformWorkspaceText.Get("saved",language);
            }catch{status.Text=PlatformWorkspaceText.Get("error",language);}finally{busy=false;panel.IsEnabled=true;}
        });panel.Children.Add(save);Content=panel;
        void RenderPermission()
        {
            var current=companies.SelectedItem is WorkspaceCompany company?grants.SingleOrDefault(x=>x.CompanyId==company.Id):null;
            // An active grant with CanEdit selects 2, an active grant without it selects 1, and an
            // inactive or missing grant selects 0.
            permission.SelectedIndex=current is { IsActive: true }?current.CanEdit?2:1:0;
        }
        companies.SelectionChanged+=(_,_)=>RenderPermission();
        users.SelectionChanged+=async(_,_)=>{
            // Clearing grants and grantsLoaded before the fetch keeps Save disabled and stops the
            // previous employee's grants from being shown.
            if(busy||users.SelectedItem is not WorkspaceEmployee user)return;busy=true;grantsLoaded=false;panel.IsEnabled=false;grants=[];
            try{grants=await client.WorkspaceGetAsync<WorkspaceAssignment[]>($"assignments/{user.Id:D}");grantsLoaded=true;RenderPermission();}
            catch{status.Text=PlatformWorkspaceText.Get("error",language);}finally{busy=false;panel.IsEnabled=true;}
        };
        // Employees and then companies are fetched once the window is shown, and the panel stays
        // disabled until both calls finish or fail.
        Loaded+=async(_,_)=>{panel.IsEnabled=false;try{users.ItemsSource=await client.WorkspaceGetAsync<WorkspaceEmployee[]>("employees");companies.ItemsSource=await client.WorkspaceGetAsync<WorkspaceCompany[]>("companies");}catch{status.Text=PlatformWorkspaceText.Get("error",language);}finally{panel.IsEnabled=true;}};
    }
}
