/*
 * Builds a modal dialog that lists only the fields whose displayed text differs between the local
 * and server copies of one private inventory entry. Flatten turns each side into a dictionary
 * keyed by ids and property names, and the constructor joins the two sides by key. The caller
 * reads DialogResult and UseLocal after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;
using Syvania.Data.Synchronization;
/// <summary>Resolves value-level private-inventory edits through explicit field diffs.</summary>
namespace Syvania.Client;
public sealed class PrivateInventoryConflictWindow : Window
{
 /// <summary>
 /// True only after the local button is clicked; the server button leaves it false.
 /// </summary>
 public bool UseLocal { get; private set; }
 public PrivateInventoryConflictWindow(PrivateInventoryEntry entry, bool canWrite, string language)
 {
  Title = PrivateInventoryText.Get("resolve", language) + " · " + entry.Name;
  Width = 1050; Height = 650; MinWidth = 600; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
  FlowDirection = language is "ar" or "ar-EG" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
  SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
  Grid root = new() { Margin = new(16) };
  root.SetResourceReference(Panel.BackgroundProperty, "AppBackgroundBrush");
  root.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
  root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
  root.Children.Add(new TextBlock { Text = PrivateInventoryText.Get("compareHint", language), TextWrapping = TextWrapping.Wrap, Margin = new(0,0,0,12) });
  DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
  foreach (string c in new[] { "field", "local", "server" }) grid.Columns.Add(PrivateInventoryWindow.Column(PrivateInventoryText.Get(c, language), c, 1));
  // All three columns stay visible by sharing the available width on smaller screens.
  grid.SizeChanged += (_, _) => { double available = Math.Max(450, grid.ActualWidth - 26); grid.Columns[0].Width = Math.Max(150, available * 0.30); grid.Columns[1].Width = grid.Columns[2].Width = Math.Max(150, available * 0.35); };
  var left = Flatten(entry.Local, language); var right = Flatten(entry.Remote.Data, language);
  // A row appears only when the formatted texts differ, and a field missing on one side shows "—"
  // there. The label falls back to the server side, which must hold the key because the key came
  // from the union.
  grid.ItemsSource = left.Keys.Union(right.Keys).OrderBy(k => k).Where(k => left.GetValueOrDefault(k).Value != right.GetValueOrDefault(k).Value).Select(k => new { Field = left.GetValueOrDefault(k).Label ?? right[k].Label, Local = left.GetValueOrDefault(k).Value ?? "—", Server = right.GetValueOrDefault(k).Value ?? "—" }).ToArray();
  Grid.SetRow(grid, 1); root.Children.Add(grid);
  WrapPanel actions = new() { Margin = new(0,12,0,0) }; Grid.SetRow(actions,2); root.Children.Add(actions);
  // Without write permission only the server version can be accepted.
  string[] keys = canWrite ? ["useLocal","useServer","close"] : ["useServer","close"];
  // Close leaves DialogResult unset, so ShowDialog returns false; the other buttons set it to
  // true, which also closes the dialog.
  foreach(string key in keys){var b=new Button{Content=PrivateInventoryText.Get(key,language),MinHeight=38,Padding=new(12,6,12,6),Margin=new(0,0,8,8)};b.Click+=(_,_)=>{if(key=="close")Close();else{UseLocal=key=="useLocal";DialogResult=true;}};actions.Children.Add(b);}
  Content=root;
 }
 /// <summary>
 /// Keys are "Prop", "unitId.Prop" and "unitId.planId.Prop", so a unit or plan present on only one
 /// side yields keys the other side lacks.
 /// </summary>
 static Dictionary<string,(string Label,string Value)> Flatten(PrivateProjectData data,string language)
 {
  var result=new Dictionary<string,(string,string)>();
  void Fields(object value,string keyPrefix,string labelPrefix)
  {
   // Id and the two collection properties are skipped here; the collections are walked explicitly
   // after the project fields.
   foreach(var p in value.GetType().GetProperties().Where(p=>p.Name is not "Id" and not "Units" and not "PaymentPlans"))
   {
    // Booleans and enum members are translated, decimals get two places in the current culture,
    // dates drop the time, and null shows "—".
    object? v=p.GetValue(value);string label=PrivateInventoryFieldText.Get(p.Name,language);string text=v switch{null=>"—",bool b=>CustomerSyncText.Get(b?"yes":"no",language),Enum e=>PrivateInventoryFieldText.Get(e.GetType().Name+"."+e.ToString(),language),decimal d=>d.ToString("N2"),DateTime dt=>dt.ToString("yyyy-MM-dd"),_=>v.ToString()??"—"};
    result[keyPrefix+p.Name]=(labelPrefix+label,text);
   }
  }
  Fields(data,"","");
  // Plans are numbered from 1 per unit in Id order, so in building "A", unit "12", the second
  // plan's fields are labelled "A / 12 · <plans label> 2 · …".
  foreach(var u in data.Units.OrderBy(u=>u.Id)){var prefix=u.Building+" / "+u.UnitNumber+" · ";Fields(u,u.Id+".",prefix);int plan=0;foreach(var pl in u.PaymentPlans.OrderBy(p=>p.Id))Fields(pl,u.Id+"."+pl.Id+".",prefix+$"{PrivateInventoryFieldText.Get("PaymentPlans",language)} {++plan} · ");}
  return result;
 }
}
