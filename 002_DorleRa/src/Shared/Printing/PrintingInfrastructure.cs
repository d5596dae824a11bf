/*
 * Adapts an existing document paginator to the paper chosen in a print dialog. ForDialog reads
 * paper size, orientation, imageable area and page range from the dialog and builds a paginator
 * that shrinks each source page to fit the printable area. When the target is thermal, ForDialog
 * rejects paper that would need less than 85% scaling. The records are plain data holders: label
 * and value pairs, weighted column headers, and company details with optional logo bytes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Printing;

namespace DorleRa.Shared.Printing;
internal sealed class PrinterPagePaginator(
 DocumentPaginator source,Size paper,Rect printable,int firstPage=0,int? count=null):DocumentPaginator
{private readonly DocumentPaginator _source=source;private readonly Size _paper=paper;private readonly Rect _printable=printable;private readonly int _firstPage=firstPage;private readonly int? _count=count;
 public override bool IsPageCountValid=>_source.IsPageCountValid;
 /// <summary>
 /// An explicit count limits output to a window of source pages that starts at _firstPage.
 /// </summary>
 public override int PageCount=>_count??_source.PageCount;
 /// <summary>
 /// The setter is ignored, so the reported size always stays the chosen paper.
 /// </summary>
 public override Size PageSize { get=>_paper; set{} }
 public override IDocumentPaginatorSource Source=>_source.Source;
 /// <summary>
 /// The scale is capped at 1 so pages never enlarge. For example, an 800-wide page on a 700-wide
 /// area scales by 0.875, while a 500-wide page stays unscaled and is centred 100 units in. Pages
 /// are top-aligned.
 /// </summary>
 public override DocumentPage GetPage(int pageNumber)
 {if(pageNumber<0||pageNumber>=PageCount)return DocumentPage.Missing;var page=_source.GetPage(pageNumber+_firstPage);if(page==DocumentPage.Missing)return page;var scale=Math.Min(1,Math.Min(_printable.Width/page.Size.Width,_printable.Height/page.Size.Height));var rect=new Rect(_printable.X+(_printable.Width-page.Size.Width*scale)/2,_printable.Y,page.Size.Width*scale,page.Size.Height*scale);var visual=new DrawingVisual();using(var dc=visual.RenderOpen())dc.DrawRectangle(new VisualBrush(page.Visual){Stretch=Stretch.Fill,ViewboxUnits=BrushMappingMode.Absolute,Viewbox=new Rect(page.Size)},null,rect);return new(visual,_paper,_printable,_printable);}
 /// <summary>
 /// Landscape swaps width and height. Without an imageable area, the dialog's printable width and
 /// height are used from the origin.
 /// </summary>
 internal static PrinterPagePaginator ForDialog(DocumentPaginator source,PrintDialog dialog,bool thermal=false)
 {var selectedSize=dialog.PrintTicket.PageMediaSize;var paper=new Size(selectedSize?.Width??source.PageSize.Width,selectedSize?.Height??source.PageSize.Height);if(dialog.PrintTicket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape)paper=new(paper.Height,paper.Width);var capabilities=dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);var area=capabilities.PageImageableArea;var printable=area is null?new Rect(new Size(dialog.PrintableAreaWidth,dialog.PrintableAreaHeight)):new Rect(area.OriginWidth,area.OriginHeight,area.ExtentWidth,area.ExtentHeight);if(printable.Width<=0||printable.Height<=0)throw new InvalidOperationException("document_print_failed");
 ValidateThermalPaper(source.PageSize,printable,thermal);
 var first=dialog.PageRangeSelection==PageRangeSelection.UserPages?dialog.PageRange.PageFrom-1:0;
 // PageFrom is 1-based, so pages 2 to 4 of 10 give first 1, an exclusive last of 4 and a count of
 // 3. The clamps keep at least one page.
 var last=dialog.PageRangeSelection==PageRangeSelection.UserPages?dialog.PageRange.PageTo:source.PageCount;first=Math.Clamp(first,0,source.PageCount-1);last=Math.Clamp(last,first+1,source.PageCount);return new(source,paper,printable,first,last-first);} 
 /// <summary>
 /// For example, a 300-wide page on a 240-wide thermal area scales by 0.8 and is rejected.
 /// </summary>
 internal static void ValidateThermalPaper(Size source,Rect printable,bool thermal)
 {if(thermal&&Math.Min(printable.Width/source.Width,printable.Height/source.Height)<.85)
 throw new InvalidOperationException("document_ticket_paper_mismatch");}
}

public sealed record SituationPrintSummaryItem(string Label,string Value);
public sealed record SituationPrintColumn(string Header,double Weight);
public sealed record SituationPrintCompany(
 string LegalName,string TradeName,string Address,string City,string Country,string Phone,
 string Fax,string Email,string? Rc,string? Nif,string? Nis,string? Ai,byte[]? LogoBytes,string FooterText);
