using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cylavel
{
    // Paints a tree of elements into an offscreen 32-bit DIB section created with CreateDIBSection, then copies the
    // pixels into a managed Bitmap.
    internal static class TreePainter
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapHeader
        {
            public int Size;
            public int Width;
            public int Height;
            public short Planes;
            public short BitCount;
            public int Compression;
            public int SizeImage;
            public int XPerMeter;
            public int YPerMeter;
            public int Used;
            public int Important;
        }

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapHeader header, uint usage, out IntPtr bits,
            IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr gdiObject);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr dc, int index);

        // `root` paints itself at the origin, then every present descendant on top, each clipped to its parent's
        // rectangle.
        internal static void Paint(Control root, Graphics g)
        {
            GraphicsState state = g.Save();
            try
            {
                PaintTree(root, g, 0, 0);
            }
            finally
            {
                g.Restore(state);
            }
        }

        private static void PaintTree(Control control, Graphics g, int x, int y)
        {
            Element element = control as Element;
            if (element == null || !element.Present)
            {
                // Anything that is not a present element is skipped, subtree included.
                return;
            }

            GraphicsState drawn = g.Save();
            g.TranslateTransform(x, y);
            g.IntersectClip(new Rectangle(0, 0, control.Width, control.Height));
            element.Render(g, true);
            g.Restore(drawn);

            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                Control child = control.Controls[i];

                // Restrict the child's subtree to this control's rectangle.
                GraphicsState kept = g.Save();
                g.IntersectClip(new Rectangle(x, y, control.Width, control.Height));
                PaintTree(child, g, x + child.Left, y + child.Top);
                g.Restore(kept);
            }
        }

        // The horizontal DPI of a screen-compatible memory DC.
        internal static float CaptureDpi()
        {
            IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
            try
            {
                // LOGPIXELSX.
                return Math.Max(1, GetDeviceCaps(dc, 90));
            }
            finally
            {
                DeleteDC(dc);
            }
        }

#if MONO
        // No gdi32 under Mono: a managed 32-bit bitmap of the same size, painted directly.
        internal static Bitmap Capture(System.Drawing.Size size, Action<Graphics> paint)
        {
            Bitmap bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                paint(g);
            }
            return bitmap;
        }
#else
        internal static Bitmap Capture(System.Drawing.Size size, Action<Graphics> paint)
        {
            BitmapHeader header = new BitmapHeader
            {
                Size = Marshal.SizeOf(typeof(BitmapHeader)),
                Width = size.Width,
                Height = -size.Height,
                Planes = 1,
                BitCount = 32,
            };

            IntPtr pixels;
            IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
            IntPtr bitmap = CreateDIBSection(dc, ref header, 0, out pixels, IntPtr.Zero, 0);
            if (dc == IntPtr.Zero || bitmap == IntPtr.Zero)
            {
                if (dc != IntPtr.Zero)
                {
                    DeleteDC(dc);
                }
                throw new InvalidOperationException("Could not create an offscreen bitmap.");
            }

            IntPtr previous = SelectObject(dc, bitmap);
            try
            {
                using (Graphics g = Graphics.FromHdc(dc))
                {
                    paint(g);
                }
                SelectObject(dc, previous);

                // Copy the GDI pixels into a managed Bitmap before the DIB section is deleted beneath it.
                using (Image dib = Image.FromHbitmap(bitmap))
                {
                    return new Bitmap(dib);
                }
            }
            finally
            {
                SelectObject(dc, previous);
                DeleteObject(bitmap);
                DeleteDC(dc);
            }
        }
#endif

        // Offset of `control` within `root`, summed along the parent chain.
        internal static Point Origin(Control control, Control root)
        {
            Point point = Point.Empty;
            for (Control current = control; current != null && current != root; current = current.Parent)
            {
                point.Offset(current.Left, current.Top);
            }
            return point;
        }
    }
}
