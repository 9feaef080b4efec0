/*
 * Lists the ways a page or an original image can be opened.
 */
namespace SyraBex.Shared
{
    /// <summary>页面 / 原图的打开方式（PoImageMeta Extra["mode"]："d"=Dialog，"p"=TaskPane）。</summary>
    public enum OpenMode
    {
        Dialog,
        SideBar,
        TaskPane,
    }
}
