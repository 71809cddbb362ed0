using System.Drawing;
using System.Drawing.Drawing2D;

namespace WindowRecess
{
    // Pictures the program draws itself, with no image file.
    static class Glyphs
    {
        // The tray icon: two small windows, one over the other, leaning apart.
        public static Bitmap RenderIcon(int size)
        {
            var b = new Bitmap(size, size);
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float u = size / 16f;
                Window(g, u, 1, 2, -8, Color.FromArgb(96, 140, 220));
                Window(g, u, 6, 6, 8, Color.FromArgb(240, 170, 60));
            }
            return b;
        }

        // A 9x7 window at (x, y) in sixteenths of the icon, turned by angle degrees: body and caption.
        static void Window(Graphics g, float u, float x, float y, float angle, Color caption)
        {
            g.ResetTransform();
            g.TranslateTransform((x + 4.5f) * u, (y + 3.5f) * u);
            g.RotateTransform(angle);
            var body = new RectangleF(-4.5f * u, -3.5f * u, 9 * u, 7 * u);
            g.FillRectangle(Brushes.White, body);
            using (var c = new SolidBrush(caption)) g.FillRectangle(c, body.X, body.Y, body.Width, 2 * u);
            using (var p = new Pen(Color.FromArgb(40, 40, 40), u)) g.DrawRectangle(p, body.X, body.Y, body.Width, body.Height);
        }
    }
}
