/*
 * Wraps another DocumentPaginator, passes page count, size and source straight through, and adds a
 * branded footer to each page it returns. GetPage draws the inner page unscaled into a new visual,
 * then draws a grey rule, the logo, a caption and the page number along the bottom edge.
 */
namespace Syvania.Client.Infrastructure;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public sealed class ExposeBrandPaginator(DocumentPaginator inner):DocumentPaginator
{
/// <summary>
/// The logo is loaded from a pack URI in the application's resources when the paginator is created.
/// </summary>
DocumentPaginator _inner=inner;readonly ImageSource _logo=new BitmapImage(new Uri("pack://application:,,,/Syvania;component/Assets/Syvania-Symbol.png"));
public override bool IsPageCountValid=>_inner.IsPageCountValid;
public override int PageCount=>_inner.PageCount;
public override Size PageSize{get=>_inner.PageSize;set=>_inner.PageSize=value;}
public override IDocumentPaginatorSource Source=>_inner.Source;
public override void ComputePageCount()=>_inner.ComputePageCount();
public override DocumentPage GetPage(int pageNumber)
{
const double margin=46,footer=38;
// A missing page is passed through without a footer.
var page=_inner.GetPage(pageNumber); if (page==DocumentPage.Missing)return page;
var visual=new DrawingVisual();
using (var context=visual.RenderOpen())
{
// The brush is unstretched and anchored top-left, so the original page content keeps its scale and
// position.
context.DrawRectangle(new VisualBrush(page.Visual){Stretch=Stretch.None,AlignmentX=AlignmentX.Left,AlignmentY=AlignmentY.Top},null,new Rect(new Point(),page.Size));
// Footer values are device-independent units: on a page 1122 high, y is 1084, the rule is at 1076,
// the 24×24 logo starts at x 46 and the caption at x 78.
double y=page.Size.Height-footer;
context.DrawLine(new Pen(System.Windows.Media.Brushes.LightGray,.5),new Point(margin,y-8),new Point(page.Size.Width-margin,y-8));
context.DrawImage(_logo,new Rect(margin,y,24,24));
context.DrawText(Label("Powered by Syvania"),new Point(margin+32,y+5));
// Page numbers are zero-based, so the first page prints 1.
var number=Label((pageNumber+1).ToString(System.Globalization.CultureInfo.InvariantCulture));
// The measured text width is subtracted so the number ends at the right margin.
context.DrawText(number,new Point(page.Size.Width-margin-number.Width,y+5));
}
// The inner page's bleed and content boxes are kept.
return new DocumentPage(visual,page.Size,page.BleedBox,page.ContentBox);
}
static FormattedText Label(string text)=>new(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,System.Windows.Media.Brushes.SlateGray,1);
}
