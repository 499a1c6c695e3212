/*
 * Shows, as a dialog, the fields where a customer's local record and the server copy differ, and
 * lets the user pick one side. The constructor builds the whole layout in code: a hint, a
 * read-only grid of differing fields, and a row of buttons. Picking a side sets UseLocal and then
 * DialogResult to true, while "close" leaves UseLocal false.
 */
namespace Syvania.Client;
using System; using Syvania.Core.Services; using System.Collections; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using Syvania.Core.Synchronization; using Syvania.Data.Synchronization;
public sealed class CustomerConflictWindow:Window
{
 public bool UseLocal{get;private set;}
 public CustomerConflictWindow(CustomerSyncEntry entry,string language)
 {
  // Booleans become translated yes/no and null becomes the translated "empty", so both sides are
  // compared as the text shown.
  string T(string key)=>CustomerSyncText.Get(key,language);string Value(object? value)=>value is bool b?T(b?"yes":"no"):value?.ToString()??T("empty");
  Title=T("resolve")+" · "+entry.Name;Width=990;Height=600;MinWidth=640;MinHeight=450;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  FlowDirection=language is "ar" or "ar-EG"?FlowDirection.RightToLeft:FlowDirection.LeftToRight;SetResourceReference(BackgroundProperty,"AppBackgroundBrush");
  var root=new Grid{Margin=new Thickness(16)};root.SetResourceReference(Panel.BackgroundProperty,"AppBackgroundBrush");root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  root.Children.Add(new TextBlock{Text=T("conflictHint"),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)});
  var grid=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false};
  foreach(var(field,binding)in new[]{("field","Field"),("local","Local"),("server","Server")})grid.Columns.Add(new DataGridTextColumn{Header=T(field),Binding=new Binding(binding),MinWidth=180,Width=new(1,DataGridLengthUnitType.Star),ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextWrappingProperty,TextWrapping.Wrap),new Setter(FrameworkElement.MarginProperty,new Thickness(5))}}});
  // Every public CustomerData property is read from both copies, and only rows whose formatted
  // text differs are kept.
  grid.ItemsSource=typeof(CustomerData).GetProperties().Select(p=>new Difference(T(p.Name),Value(p.GetValue(entry.Local)),Value(p.GetValue(entry.Remote.Data)))).Where(x=>x.Local!=x.Server).ToArray();
  // With ActualWidth 826, available is 800, the first column gets 200 and each value column gets
  // 300.
  grid.SizeChanged+=(_,_)=>{var available=Math.Max(540,grid.ActualWidth-26);var firstColumn=Math.Max(180,available*.25);grid.Columns[0].Width=firstColumn;grid.Columns[1].Width=grid.Columns[2].Width=Math.Max(180,(available-firstColumn)/2);};
  Grid.SetRow(grid,1);root.Children.Add(grid);
  var buttons=new WrapPanel{Margin=new(0,12,0,0)};
  foreach(var key in new[]{"useLocal","useServer","close"})
  {
   var button=new Button{Content=T(key),MinHeight=38,Padding=new(12,6,12,6),Margin=new(0,0,8,8)};
   button.Click+=(_,_)=>{
    if(key=="close")
     Close();
    else
    {
     // UseLocal must be set before DialogResult, because setting DialogResult closes a window
     // opened with ShowDialog.
     UseLocal=key=="useLocal";DialogResult=true;
    }
   };buttons.Children.Add(button);
  }
  Grid.SetRow(buttons,2);root.Children.Add(buttons);Content=root;
 }
 /// <summary>
 /// The grid bindings refer to these property names by string, so renaming a property leaves its
 /// column empty.
 /// </summary>
 public sealed record Difference(string Field,string Local,string Server);
}
