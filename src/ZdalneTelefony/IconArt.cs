/*
 * Produces the application icon as a bitmap, preferring a PNG from the assets folder and otherwise
 * painting it with GDI+ in a fixed 256x256 coordinate space scaled to the requested size. Image is
 * the single source of pixels: MakeIcon turns a 64-pixel copy into a WinForms Icon, and Export
 * writes a 512-pixel PNG plus a multi-resolution ICO built from six PNG-encoded sizes. Every
 * drawing call after the scale transform uses 256-space coordinates, so the shapes keep their
 * proportions at any size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ZdalneTelefony {
    /// <summary>Rysowanie ikony XPhone (X + telefon) jako natywnej grafiki.</summary>
    public static class IconArt {
        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates; MakeIcon calls it once the
        /// managed copy exists.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr handle);

        /// <summary>Ikona o boku size: z pliku w assets, a gdy go brak, rysowana w układzie 256x256 na przezroczystym tle.</summary>
        public static Bitmap Image(int size) {
            string asset = Path.Combine(AppPaths.Root, "assets", "xphone-icon.png");
            if (File.Exists(asset)) {
                // The source bitmap is disposed right after the resized copy is made, so GDI+ does
                // not keep the file locked. The copy is stretched to size x size whatever the
                // file's own aspect ratio.
                using (Bitmap source = new Bitmap(asset)) {
                    return new Bitmap(source, new Size(size, size));
                }
            }
            Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Maps the 256-unit design grid onto the output: for size 64 the factor is 0.25,
                // so the tile's far edge at 255 lands at 63.75 pixels.
                g.ScaleTransform(size / 256f, size / 256f);
                g.Clear(Color.Transparent);

                // rounded dark tile
                using (GraphicsPath tile = Theme.Round(new Rectangle(0, 0, 255, 255), 48))
                using (LinearGradientBrush tileBrush = new LinearGradientBrush(
                        new Point(0, 0), new Point(256, 256), Color.FromArgb(22, 28, 44), Color.FromArgb(5, 8, 17))) {
                    g.FillPath(tileBrush, tile);
                }

                // phone body
                Point[] body = {
                    new Point(30, 239), new Point(38, 199), new Point(51, 181), new Point(52, 98),
                    new Point(62, 59), new Point(88, 29), new Point(128, 17), new Point(168, 29),
                    new Point(194, 59), new Point(204, 98), new Point(205, 181), new Point(220, 199),
                    new Point(226, 239)
                };
                using (SolidBrush bodyBrush = new SolidBrush(Color.FromArgb(12, 16, 27)))
                using (Pen bodyEdge = new Pen(Color.FromArgb(53, 69, 90), 3f)) {
                    // The fill goes first so the 3-unit outline is drawn on top of the body and
                    // stays fully visible; the blocks below paint in order, later shapes over
                    // earlier ones.
                    g.FillPolygon(bodyBrush, body);
                    g.DrawPolygon(bodyEdge, body);
                }

                using (Pen cyan = new Pen(Color.FromArgb(59, 164, 196), 3f)) {
                    g.DrawLines(cyan, new Point[] { new Point(47, 198), new Point(55, 100), new Point(70, 64), new Point(91, 43) });
                }
                using (Pen magenta = new Pen(Color.FromArgb(165, 50, 118), 3f)) {
                    g.DrawLines(magenta, new Point[] { new Point(209, 198), new Point(200, 100), new Point(185, 64), new Point(164, 43) });
                }

                // screen
                Point[] screen = {
                    new Point(75, 70), new Point(108, 57), new Point(148, 57), new Point(181, 70),
                    new Point(181, 149), new Point(167, 180), new Point(144, 201), new Point(128, 208),
                    new Point(112, 201), new Point(89, 180), new Point(75, 149)
                };
                using (LinearGradientBrush screenBrush = new LinearGradientBrush(
                        new Point(75, 57), new Point(181, 205),
                        Color.FromArgb(39, 49, 65), Color.FromArgb(17, 23, 32)))
                using (Pen screenEdge = new Pen(Color.FromArgb(89, 112, 138), 2f)) {
                    g.FillPolygon(screenBrush, screen);
                    g.DrawPolygon(screenEdge, screen);
                }

                // eyes
                using (SolidBrush eye = new SolidBrush(Color.FromArgb(5, 8, 16))) {
                    // Dark ellipses form the backgrounds for the glowing X marks: the first spans
                    // x 79–124 and y 93–136, so the X at (102,113) sits at its centre.
                    g.FillEllipse(eye, 79, 93, 45, 43);
                    g.FillEllipse(eye, 132, 93, 45, 43);
                }
                DrawX(g, 102, 113, Color.FromArgb(34, 235, 255));
                DrawX(g, 154, 113, Color.FromArgb(255, 40, 183));

                // camera and home button
                using (Pen cam = new Pen(Color.FromArgb(97, 118, 142), 2f)) {
                    g.DrawLines(cam, new Point[] { new Point(128, 126), new Point(121, 146), new Point(135, 146) });
                    g.DrawLine(cam, 105, 170, 151, 170);
                }
                using (Pen teal = new Pen(Color.FromArgb(100, 31, 228, 254), 3f)) {
                    g.DrawLine(teal, 101, 175, 155, 175);
                }
                using (Pen notch = new Pen(Color.FromArgb(48, 63, 82), 3f)) {
                    g.DrawLine(notch, 128, 213, 128, 240);
                }
            }
            // The caller owns the returned bitmap and must dispose it; both branches return a new
            // instance.
            return bmp;
        }

        /// <summary>
        /// Draws a glowing X of two 24-unit diagonals centred on (x, y). Three translucent halo
        /// passes at widths 16, 12 and 8, each with alpha 30, stack so the glow is densest near the
        /// lines. A solid 5-unit core with round caps then goes on top.
        /// </summary>
        static void DrawX(Graphics g, int x, int y, Color color) {
            for (int width = 16; width >= 8; width -= 4) {
                using (Pen halo = new Pen(Color.FromArgb(30, color), width)) {
                    g.DrawLine(halo, x - 12, y - 12, x + 12, y + 12);
                    g.DrawLine(halo, x + 12, y - 12, x - 12, y + 12);
                }
            }
            using (Pen core = new Pen(color, 5f)) {
                core.StartCap = LineCap.Round;
                core.EndCap = LineCap.Round;
                g.DrawLine(core, x - 12, y - 12, x + 12, y + 12);
                g.DrawLine(core, x + 12, y - 12, x - 12, y + 12);
            }
        }

        /// <summary>Ikona WinForms 64x64 utworzona z bitmapy.</summary>
        public static Icon MakeIcon() {
            using (Bitmap bmp = Image(64)) {
                IntPtr handle = bmp.GetHicon();
                try {
                    // Icon.FromHandle does not take ownership of the handle, so a clone is
                    // returned before the finally block destroys the native handle; the clone does
                    // not depend on that handle.
                    return (Icon)Icon.FromHandle(handle).Clone();
                } finally {
                    DestroyIcon(handle);
                }
            }
        }

        /// <summary>Zapis ikony do assets: ICO + PNG.</summary>
        public static void Export() {
            string assets = Path.Combine(AppPaths.Root, "assets");
            Directory.CreateDirectory(assets);
            using (Bitmap big = Image(512)) big.Save(Path.Combine(assets, "xphone-native.png"), ImageFormat.Png);
            int[] sizes = { 16, 32, 48, 64, 128, 256 };
            // Each size is encoded as a PNG byte array first, because the ICO directory needs
            // every image's length before any image data is written.
            byte[][] images = new byte[sizes.Length][];
            for (int level = 0; level < sizes.Length; level++) {
                using (Bitmap bmp = Image(sizes[level]))
                using (MemoryStream ms = new MemoryStream()) {
                    bmp.Save(ms, ImageFormat.Png);
                    images[level] = ms.ToArray();
                }
            }
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(assets, "xphone.ico")))) {
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)sizes.Length);
                // Image data starts after the 6-byte header and one 16-byte directory entry per
                // size: 6 + 16*6 = 102. The 16-pixel PNG therefore begins at byte 102, and each
                // next image starts at the previous offset plus its length.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++) {
                    // In the ICO format a width or height byte of 0 means 256, since 256 does not
                    // fit in a byte.
                    writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
                    writer.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
                    // Colour count and reserved bytes are 0; then come one colour plane, 32 bits
                    // per pixel, the PNG length and its absolute file offset.
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)32);
                    writer.Write(images[i].Length);
                    writer.Write(offset);
                    offset += images[i].Length;
                }
                for (int i = 0; i < sizes.Length; i++) writer.Write(images[i]);
            }
        }
    }
}
