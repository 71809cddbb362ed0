using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WindowRecess
{
    // The per-pixel-alpha picture of a layered window: a premultiplied ARGB
    // bitmap drawn straight into a DIB section, which UpdateLayeredWindow
    // puts on the window.
    sealed class LayeredSurface : IDisposable
    {
        IntPtr dc, dib, old;
        Size size;

        public Bitmap Bitmap { get; private set; }
        public Graphics Graphics { get; private set; }

        // Makes the picture for this size; the one it has is kept when the size is the same.
        public void Ensure(Size s)
        {
            if (Bitmap != null && s == size) return;
            Dispose();
            size = s;
            // A negative height makes the DIB top-down, as the Bitmap reads its rows.
            var info = new Native.BITMAPINFOHEADER { biSize = 40, biWidth = s.Width, biHeight = -s.Height, biPlanes = 1, biBitCount = 32 };
            IntPtr bits;
            dc = Native.CreateCompatibleDC(IntPtr.Zero);
            dib = Native.CreateDIBSection(dc, ref info, 0, out bits, IntPtr.Zero, 0);
            if (dib == IntPtr.Zero) throw new OutOfMemoryException("no DIB section of " + s);
            old = Native.SelectObject(dc, dib);
            Bitmap = new Bitmap(s.Width, s.Height, s.Width * 4, PixelFormat.Format32bppPArgb, bits);
            Graphics = Graphics.FromImage(Bitmap);
        }

        public void Present(IntPtr hwnd, Point at, byte alpha)
        {
            var to = new Native.POINT(at);
            var from = new Native.POINT();
            var sz = new Native.SIZE(size);
            // AC_SRC_OVER with AC_SRC_ALPHA: the bitmap's own alpha, times the constant one.
            var blend = new Native.BLENDFUNCTION { SourceConstantAlpha = alpha, AlphaFormat = 1 };
            Graphics.Flush();
            Native.UpdateLayeredWindow(hwnd, IntPtr.Zero, ref to, ref sz, dc, ref from, 0, ref blend, Native.ULW_ALPHA);
        }

        public void Dispose()
        {
            if (Graphics != null) Graphics.Dispose();
            if (Bitmap != null) Bitmap.Dispose();
            Graphics = null;
            Bitmap = null;
            if (dc != IntPtr.Zero) { Native.SelectObject(dc, old); Native.DeleteDC(dc); }
            if (dib != IntPtr.Zero) Native.DeleteObject(dib);
            dc = dib = old = IntPtr.Zero;
        }
    }
}
