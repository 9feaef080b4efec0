/*
 * Builds one multi-size icon for the popup forms and caches it. The getter calls
 * BuildMultiSizeIcon, which loads the embedded PNG, redraws it at seven square sizes and encodes
 * each frame as PNG bytes. IconFromPngFrames then packs those frames, in the same order as the
 * sizes array, into an .ico stream that Icon reads back. Any failure leaves the result null, so
 * callers must accept a null icon.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace SyraBex.Shared
{
    /// <summary>
    /// Provides the multi-resolution .ico icon (16/24/32/48/64/128/256) used by the
    /// WebView2 popup forms. The icon is built from the embedded PNG
    /// (SyraBex.Shared.Icons.popup_logo.png) so the same artwork can be reused
    /// without depending on a .ico resource.
    /// </summary>
    public static class PopupLogoIcon
    {
        private static Icon _icon;
        public static Icon Icon
        {
            get
            {
                if (_icon == null)
                {
                    // Exceptions are swallowed and _icon stays null, so a failed or missing build
                    // is tried again on every later read.
                    try { _icon = BuildMultiSizeIcon(); } catch { }
                }
                return _icon;
            }
        }

        private static Icon BuildMultiSizeIcon()
        {
            Assembly asm = typeof(PopupLogoIcon).Assembly;
            using (Stream s = asm.GetManifestResourceStream("SyraBex.Shared.Icons.popup_logo.png"))
            {
                // A missing resource gives a null result instead of an exception, and the getter
                // passes that on.
                if (s == null) return null;
                using (Bitmap source = new Bitmap(s))
                {
                    int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
                    List<byte[]> pngFrames = new List<byte[]>();
                    foreach (int sz in sizes)
                    {
                        // 32-bit ARGB keeps an alpha channel. The source is stretched to fill sz
                        // by sz whatever its aspect ratio.
                        using (Bitmap scaled = new Bitmap(sz, sz, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                        {
                            using (Graphics g = Graphics.FromImage(scaled))
                            {
                                g.SmoothingMode = SmoothingMode.HighQuality;
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(source, 0, 0, sz, sz);
                            }
                            using (MemoryStream ms = new MemoryStream())
                            {
                                scaled.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                pngFrames.Add(ms.ToArray());
                            }
                        }
                    }
                    // The frames and sizes lists share indices, and IconFromPngFrames relies on
                    // this when it writes each entry's dimensions.
                    return IconFromPngFrames(pngFrames, sizes);
                }
            }
        }

        /// <summary>Combines several PNG-encoded frames into a single multi-resolution .ico blob.</summary>
        private static Icon IconFromPngFrames(List<byte[]> frames, int[] sizes)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // The layout is a 6-byte header, then one 16-byte entry per frame, then the frame
                // data. With seven frames the first image starts at 6 + 112 = 118.
                int count = frames.Count;

                // ICONDIR
                bw.Write((short)0);          // idReserved
                bw.Write((short)1);          // idType = 1 (.ICO)
                bw.Write((short)count);      // idCount

                // ICONDIRENTRY records — 16 bytes each
                int offset = 6 + (16 * count);
                for (int i = 0; i < count; i++)
                {
                    int size = sizes[i];
                    // The one-byte field cannot hold 256, so 0 stands for 256.
                    bw.Write((byte)(size >= 256 ? 0 : size));   // bWidth
                    bw.Write((byte)(size >= 256 ? 0 : size));   // bHeight
                    bw.Write((byte)0);                          // bColorCount (0 = >256 colours)
                    bw.Write((byte)0);                          // bReserved
                    bw.Write((short)1);                         // wPlanes
                    bw.Write((short)32);                        // wBitCount
                    bw.Write(frames[i].Length);                 // dwBytesInRes
                    bw.Write(offset);                           // dwImageOffset
                    // Each frame starts right after the previous one, which matches the order the
                    // data is written below.
                    offset += frames[i].Length;
                }
                foreach (byte[] data in frames) bw.Write(data);

                bw.Flush();
                // Rewind so the Icon constructor reads from the start of the header.
                ms.Position = 0;
                return new Icon(ms);
            }
        }
    }
}
