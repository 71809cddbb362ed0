using System;
using System.Drawing;

namespace WindowRecess
{
    // A soft square shadow, drawn once into a cloaked window; the stages show
    // it under their actors through DWM thumbnails.
    sealed class ShadowCard : IDisposable
    {
        public const int Size = 400; // the card's side
        public const int Pad = 40;   // the gradient's margin

        const int DWMWA_CLOAK = 13;

        public IntPtr Handle { get { return window.Handle; } }

        readonly QuietForm window = new QuietForm(false);
        readonly LayeredSurface surface = new LayeredSurface();

        public ShadowCard(Point at)
        {
            surface.Ensure(new Size(Size, Size));
            var px = new int[Size * Size];
            // Half-side 160: the 400 px card less the 40 px pad on each side.
            double half = Size / 2.0 - Pad; // the 320 px square the falloff centres on
            double corner = 14.0;           // the square's corner radius
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Distance to a rounded square of half-side 'half' centred in
                // the card: zero on its border, growing outside it.
                double dx = Math.Abs(x + 0.5 - 200) - (half - corner);
                double dy = Math.Abs(y + 0.5 - 200) - (half - corner);
                double d = Math.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0) + Math.Max(dy, 0) * Math.Max(dy, 0))
                    + Math.Min(Math.Max(dx, dy), 0) - corner;
                // Full coverage inside the square, fading to zero 40 px out, which is the pad.
                double cov = 1 - Math.Max(0.0, Math.Min(1.0, d / Pad));
                // For example, 20 px out gives a coverage of 0.5 and an alpha of 150 × 0.125,
                // which rounds to 19.
                int a = (int)Math.Round(150 * cov * cov * cov); // cubed falloff
                // Black with alpha only; zero colour channels are valid premultiplied ARGB at any
                // alpha.
                px[y * Size + x] = a << 24;
            }
            var bd = surface.Bitmap.LockBits(new Rectangle(0, 0, Size, Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bd.Scan0, px.Length);
            surface.Bitmap.UnlockBits(bd);

            // place first, then commit once to the right rect: Show at the
            // origin would paint the card for a frame out on the desktop.
            window.Bounds = new Rectangle(at.X, at.Y, Size, Size);
            IntPtr h = window.Handle;
            int nc = 1; // cloaked: the card itself is never seen, only its thumbnails
            // Where the cloak attribute cannot be set, the card is shown uncloaked.
            try { Native.DwmSetWindowAttribute(h, DWMWA_CLOAK, ref nc, sizeof(int)); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            surface.Present(h, at, 255);
            Native.ShowWindow(h, Native.SW_SHOWNOACTIVATE);
        }

        public void Dispose()
        {
            window.Close();
            window.Dispose();
            surface.Dispose();
        }
    }
}
