/*
 * Loads an SVG with the Svg library and replays its drawing into a new EMF+ dual metafile in the
 * temp folder, then returns that file's path. A missing input file throws. A parse error, a
 * drawing error or an empty output file returns null and deletes any partial file. On success the
 * file stays in the temp folder; nothing here removes it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace SyraBex.Shared.Svg
{
    /// <summary>
    /// 将本地 SVG 文件转换为 EMF（增强型图元文件）。
    /// </summary>
    public static class EmfInserter
    {
        /// <summary>将 SVG 文件转换为 EMF，返回临时 EMF 文件路径。文件不存在时抛出异常，其余失败返回 null。</summary>
        public static string ConvertSvgToEmf(string svgPath)
        {
            if (!File.Exists(svgPath))
                throw new FileNotFoundException("SVG 文件不存在", svgPath);

            global::Svg.SvgDocument svgDoc = null;
            try
            {
                svgDoc = global::Svg.SvgDocument.Open(svgPath);
            }
            catch
            {
                return null;
            }
            if (svgDoc == null) return null;

            int width, height;
            try
            {
                var bounds = svgDoc.Bounds;
                width = (int)Math.Ceiling(bounds.Width);
                height = (int)Math.Ceiling(bounds.Height);
                if (width <= 0 || height <= 0)
                {
                    width = (int)Math.Ceiling(svgDoc.Width.Value);
                    height = (int)Math.Ceiling(svgDoc.Height.Value);
                }
            }
            catch
            {
                width = 400;
                height = 300;
            }
            if (width <= 0) width = 400;
            if (height <= 0) height = 300;

            // The GUID in N format gives a 32-hex-digit name, so each call writes its own file.
            string emfPath = Path.Combine(Path.GetTempPath(),
                "syrabex_" + Guid.NewGuid().ToString("N") + ".emf");

            using (var dummyBmp = new Bitmap(1, 1))
            using (var dummyGfx = Graphics.FromImage(dummyBmp))
            {
                // Creating the metafile needs a reference device context, which a 1×1 bitmap's
                // Graphics supplies. The finally block releases it after the metafile has been
                // closed, whether drawing succeeded or not.
                IntPtr hdc = dummyGfx.GetHdc();
                try
                {
                    using (var metafile = new Metafile(emfPath, hdc, EmfType.EmfPlusDual, "SyraBex SVG"))
                    using (var gfx = Graphics.FromImage(metafile))
                    {
                        gfx.SmoothingMode = SmoothingMode.AntiAlias;
                        gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        gfx.Clear(Color.Transparent);
                        svgDoc.Draw(gfx);
                    }
                }
                catch
                {
                    try { File.Delete(emfPath); } catch { }
                    return null;
                }
                finally
                {
                    dummyGfx.ReleaseHdc(hdc);
                }
            }

            var fi = new FileInfo(emfPath);
            // A file that was not created or has zero bytes counts as a failed conversion.
            if (!fi.Exists || fi.Length == 0)
            {
                try { File.Delete(emfPath); } catch { }
                return null;
            }
            return emfPath;
        }

    }
}
