/*
 * Word's implementation of IImageHost, shared through one static instance. IsAvailable is true
 * only when the Word application is reachable and has at least one open document; any exception
 * while checking gives false. Both insert methods replace null arguments with empty strings, with
 * the format defaulting to "png", and pass everything to ImageShell.ImageController.
 */
using SyraBex.Shared;
namespace SyraBex
{
    public class WordImageHost : IImageHost
    {
        // 单例实例
        public static readonly WordImageHost Instance = new WordImageHost();

        public bool IsAvailable
        {
            get
            {
                try
                {
                    var app = Globals.ThisAddIn.Application;
                    return app != null && app.Documents.Count > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        public object InsertImage(string base64, string fileName, string url, string source,
                                  string tag, string format, string definition = "",
                                  bool writeMeta = true, bool localSource = false,
                                  string localFile = "", string localKind = "")
        {
            // Every null string becomes "" and a null format becomes "png" before forwarding, so
            // the controller never receives a null argument.
            ImageShell.ImageController.Insert(base64 ?? "", fileName ?? "", url ?? "", source ?? "",
                                              tag ?? "", format ?? "png", definition ?? "",
                                              writeMeta, localSource, localFile ?? "", localKind ?? "");
            // Word has no object to hand back, so callers always get null here.
            return null; // Word 不需要返回对象
        }

        public void InsertPlainImage(string base64, string format)
        {
            ImageShell.ImageController.InsertPlain(base64 ?? "", format ?? "png");
        }
    }
}
