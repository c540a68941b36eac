/*
 * Paints a fixed header: an icon at the top-left with a larger title and a muted subtitle beside
 * it, double-buffered to avoid flicker.
 */
using System.Windows.Forms;
using System.Drawing;
namespace ZdalneTelefony {
 /// <summary>
 /// The icon bitmap is made on every paint and disposed after drawing; the text starts at x=78 and
 /// x=80, just right of the icon's edge at 16+54=70.
 /// </summary>
 public class LogoPanel : Panel { public LogoPanel(){DoubleBuffered=true;} protected override void OnPaint(PaintEventArgs e){ e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using(Bitmap b=IconArt.Image(54)) e.Graphics.DrawImage(b,16,16,54,54); TextRenderer.DrawText(e.Graphics,"ElvoVel",Theme.Ui(14,true),new Point(78,23),Theme.Text,TextFormatFlags.NoPadding); TextRenderer.DrawText(e.Graphics,"LIVE / VIRTUAL",Theme.Ui(8,false),new Point(80,51),Theme.Muted,TextFormatFlags.NoPadding);} }
}
