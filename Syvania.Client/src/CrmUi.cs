/*
 * Builds the WPF pieces shared by the CRM screens: text blocks, buttons, read-only grids, styled
 * windows and a task edit check. Labels, headers and dates are looked up once, when each control
 * is created, using MainWindow's current language code. Colours and fonts are attached as resource
 * references, so they follow later changes to those resources.
 */
using System; using System.Windows; using System.Windows.Controls; using Syvania.Core.Crm; using Syvania.Core.Enums;
namespace Syvania.Client;
/// <summary>Shared CRM UI building blocks.</summary>
internal static class CrmUi
{ public static string T(string key)=>CrmWorkText.Get(key, MainWindow.CurrentLanguageCode);
 public static TextBlock Text(string value,double size=13)
 {var text=new TextBlock{Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,4)};text.SetResourceReference(TextBlock.ForegroundProperty,"PrimaryTextBrush");return text;}
 public static System.Windows.Controls.Button Button(string key,RoutedEventHandler action)
 {var button=new System.Windows.Controls.Button{Content=T(key),MinHeight=36,Padding=new(12,5,12,5),Margin=new(0,0,8,6)};button.Click+=action;return button;}
 public static DataGrid Grid(params(string key,string binding)[] columns)
 {var grid=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,SelectionMode=DataGridSelectionMode.Single,SelectionUnit=DataGridSelectionUnit.FullRow,MinRowHeight=34,MinColumnWidth=110,Margin=new(0,8,0,8)};
  grid.SetResourceReference(Control.ForegroundProperty,"PrimaryTextBrush");grid.SetResourceReference(Control.BackgroundProperty,"SurfaceBrush");
  // Each column gets an equal star share of the width, a translated header, and a binding path
  // taken as given.
  foreach(var c in columns)grid.Columns.Add(new DataGridTextColumn{Header=T(c.key),Binding=new System.Windows.Data.Binding(c.binding),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  return grid;
 }
 public static string Date(DateTime? date)=>CrmWorkText.Date(date, MainWindow.CurrentLanguageCode);
 /// <summary>
 /// Only the codes "ar" and "ar-EG" switch to right-to-left; any other code, including other Arabic
 /// variants, stays left-to-right.
 /// </summary>
 public static void Style(Window window){window.SetResourceReference(Control.BackgroundProperty,"AppBackgroundBrush");window.SetResourceReference(Control.ForegroundProperty,"PrimaryTextBrush");window.SetResourceReference(Control.FontFamilyProperty,"ApplicationFontFamily");window.FlowDirection=MainWindow.CurrentLanguageCode is "ar" or "ar-EG"?FlowDirection.RightToLeft:FlowDirection.LeftToRight;window.WindowStartupLocation=WindowStartupLocation.CenterOwner;}
 /// <summary>
 /// Administrators can always edit. A creator can edit only while no one is responsible: once
 /// ResponsibleUserId names another user, the creator loses edit rights.
 /// </summary>
 public static bool CanEdit(CrmTaskRow task,UserRole role,Guid userId)=>role==UserRole.BrokerageAdministrator||task.ResponsibleUserId==userId||(task.ResponsibleUserId is null&&task.CreatedByUserId==userId);
}
