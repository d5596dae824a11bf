/*
 * Wraps a fixed page count and a render callback as a WPF DocumentPaginator, so each page is drawn
 * on demand at one fixed size; assigning PageSize has no effect.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorleRa.Shared.Printing;

internal sealed class RenderedDocumentPaginator : DocumentPaginator
{
    private readonly int _count;
    private readonly Size _size;
    private readonly Func<int, Visual> _render;

    public RenderedDocumentPaginator(int count, Size size, Func<int, Visual> render)
    {
        _count = count;
        _size = size;
        _render = render;
    }

    public override bool IsPageCountValid => true;

    public override int PageCount => _count;

    public override Size PageSize
    {
        get => _size;
        set { }
    }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        // Out-of-range page numbers give DocumentPage.Missing; valid ones call the callback on
        // every request and use the full page as both bleed and content box.
        return pageNumber < 0 || pageNumber >= _count
            ? DocumentPage.Missing
            : new DocumentPage(_render(pageNumber), _size, new Rect(_size), new Rect(_size));
    }
}
