/*
 * Builds a printable fixed-page price list in which each eligible unit becomes a shaded heading
 * row, followed by one row per payment plan or by a prompt to check plans when it has none. Every
 * row is measured before placement and laid at a running vertical cursor. When a row would cross
 * the bottom limit, a new page is started with title, client and as-of header, disclaimer, logo
 * and page number, and the cursor moves below that header. The local functions share the page,
 * cursor and page counter, so rows can only be added through AddRow, which creates the first page
 * on demand. Text runs right-to-left when the language code starts with "ar".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client.Infrastructure;

public static class InventoryPriceDocument
{
    /// <summary>
    /// The 1122 by 794 page is A4 landscape at 96 units per inch. Because the page stays null until
    /// the first row, an empty eligible list returns a document with no pages.
    /// </summary>
    public static FixedDocument Create(InventoryPriceList snapshot,IEnumerable<InventoryUnit> source,string language)
    {const double width=1122,height=794,left=42,bottom=698;var doc=new FixedDocument();doc.DocumentPaginator.PageSize=new Size(width,height);var rtl=language.StartsWith("ar");FixedPage? page=null;var y=146d;var number=0;
        string S(string key)=>InventoryText.Get(key,language);
        TextBlock T(string value,double size=13,bool bold=false){var x=new TextBlock{Text=value,FontSize=size,FontFamily=new FontFamily("Segoe UI"),FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,FlowDirection=rtl?FlowDirection.RightToLeft:FlowDirection.LeftToRight,Foreground=Brushes.Black};return x;}
        void Add(FrameworkElement child,double leftPos,double topPos){FixedPage.SetLeft(child,leftPos);FixedPage.SetTop(child,topPos);page!.Children.Add(child);}
        void NewPage(){page=new FixedPage{Width=width,Height=height,Background=Brushes.White};var content=new PageContent();((System.Windows.Markup.IAddChild)content).AddChild(page);doc.Pages.Add(content);
            var title=T(snapshot.Project+" · "+S("title"),23,true);title.Width=1038;title.Measure(new Size(title.Width,double.PositiveInfinity));Add(title,left,30);
            // The client block sits 8 units below the measured title, so a wrapped two-line title
            // pushes it down instead of overlapping.
            var client=T(snapshot.Company+(string.IsNullOrWhiteSpace(snapshot.Developer)?"":" · "+snapshot.Developer)+"\n"+S("asof")+$": {snapshot.AsOfUtc:yyyy-MM-dd HH:mm:ss}",12);client.Width=1038;client.Measure(new Size(client.Width,double.PositiveInfinity));var topY=38+title.DesiredSize.Height;Add(client,left,topY);
            var disclaimer=T(S("disclaimer"),10);disclaimer.Width=838;Add(disclaimer,left,725);
            // The counter is incremented on every new page, so the footers read 1, 2, 3 in order.
            Add(T("Powered by Syvania · "+(++number),10),912,751);
            Add(new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Syvania;component/Assets/Syvania-Symbol.png")),Width=27,Height=27},879,740);
            // Body rows start at 146 at the least, or 18 units below a taller header.
            y=Math.Max(146,topY+client.DesiredSize.Height+18);}
        void AddRow(string value,bool heading=false)
        {var item=T(value,heading?14:12,heading);item.Width=1018;item.Measure(new Size(item.Width,double.PositiveInfinity));var height=item.DesiredSize.Height+16;if(page==null||y+height>bottom)NewPage();var border=new Border{Child=item,Padding=new Thickness(10,6,10,6),Width=1038,Background=heading?new SolidColorBrush(Color.FromRgb(231,241,240)):Brushes.White};Add(border,left,y);y+=height;}
        const string sep=" · ";
        foreach(var unit in InventoryPriceExport.Eligible(source))
        {AddRow($"{S("unit")}: {unit.Number}{sep}{InventoryPriceExport.TypeName(unit.Type,language)}{sep}{S("price")}: {InventoryPriceExport.Money(unit.Price,unit.Currency,language)}\n{S("building")}: {unit.Building} / {unit.Phase}{sep}{S("floor")}: {unit.Floor?.ToString()??"—"}{sep}{S("area")}: {unit.Area:0.##}{sep}{S("bedrooms")}: {unit.Bedrooms}{sep}{S("view")}: {unit.View}",true);
            if(unit.Plans.Count==0)AddRow(S("checkPlans"));
            foreach(var plan in unit.Plans)AddRow(S("unit")+" "+unit.Number+" — "+InventoryPriceExport.Plan(plan,unit.Price,unit.Currency,language));
            // Adds a small gap between one unit's rows and the next unit's heading.
            y+=6;}
        return doc;
    }
}
