// Stand-in for Emgu.CV (no registry serves it here): only what ARCHelper calls,
// an image made from a Bitmap with its size and its pixels as BGR bytes.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Emgu.CV.Structure
{
    /// <summary>The BGR colour type: 3 bytes a pixel, blue first.</summary>
    public struct Bgr
    {
    }
}

namespace Emgu.CV
{
    /// <summary>An image held as rows of BGR bytes, each row padded to 4 bytes.</summary>
    public class Image<TColor, TDepth> : IDisposable
    {
        public Image(Bitmap bitmap)
        {
            Width = bitmap.Width;
            Height = bitmap.Height;
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                int stride = (Width * 3 + 3) / 4 * 4;
                Bytes = new byte[stride * Height];
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, Bytes, y * stride, Width * 3);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        public int Width { get; }

        public int Height { get; }

        public byte[] Bytes { get; private set; }

        public void Dispose()
        {
            Bytes = null;
        }
    }
}
