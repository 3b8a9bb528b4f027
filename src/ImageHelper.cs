/*
 * Decodes image bytes with System.Drawing and redraws them at a new size for thumbnails. The long
 * MakeThumbnail decodes through BytesToBitmap, picks the target size by mode, draws onto a new
 * bitmap with high-quality bicubic interpolation and encodes it in the format GetFormat derives
 * from the extension; the short overload discards the sizes. Any failure gives null instead of an
 * exception.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace FENRODOR.XF.Core.Utility
{
    /// <summary>
    /// 类型：图片。
    /// 说明：图片转换与缩略图帮助类。
    /// </summary>
    public sealed class ImageHelper
    {
        #region 转换

        /// <summary>
        /// 字节转位图。
        /// </summary>
        /// <param name="byteImage">图片字节。</param>
        /// <returns>返回位图。</returns>
        public static Bitmap BytesToBitmap(byte[] byteImage)
        {
            using (MemoryStream stream = new MemoryStream(byteImage))
            {
                return new Bitmap(stream);
            }
        }

        #endregion

        #region 缩略图

        /// <summary>
        /// 生成缩略图。
        /// </summary>
        /// <param name="byteImage">图片字节。</param>
        /// <param name="extension">扩展名，决定输出格式。</param>
        /// <param name="width">宽度。</param>
        /// <param name="height">高度。</param>
        /// <param name="mode">W：按宽度等比缩放；其他：缩放到指定宽高。</param>
        /// <returns>返回缩略图字节，失败返回null。</returns>
        public static byte[] MakeThumbnail(byte[] byteImage, string extension, int width, int height, string mode)
        {
            // The out sizes are discarded.
            return MakeThumbnail(byteImage, extension, width, height, mode, out int newWidth, out int newHeight);
        }

        /// <summary>
        /// 生成缩略图。
        /// </summary>
        /// <param name="byteImage">图片字节。</param>
        /// <param name="extension">扩展名，决定输出格式。</param>
        /// <param name="width">宽度。</param>
        /// <param name="height">高度。</param>
        /// <param name="mode">W：按宽度等比缩放；其他：缩放到指定宽高。</param>
        /// <param name="newWidth">缩略图宽度。</param>
        /// <param name="newHeight">缩略图高度。</param>
        /// <returns>返回缩略图字节，失败返回null。</returns>
        public static byte[] MakeThumbnail(byte[] byteImage, string extension, int width, int height, string mode, out int newWidth, out int newHeight)
        {
            // Both sizes stay 0 when decoding fails; once set below, they keep the requested size
            // even if a later step fails.
            newWidth = 0;
            newHeight = 0;
            try
            {
                using (Bitmap source = BytesToBitmap(byteImage))
                {
                    newWidth = width;
                    // In W mode the height follows the aspect ratio with integer division and
                    // height is ignored, e.g. 800x600 at width 200 gives 600*200/800 = 150. A
                    // result of 0, as for 1000x4 at width 100, makes new Bitmap throw and the
                    // method return null. Any other mode, null included, stretches to width x
                    // height.
                    newHeight = mode == "W" ? source.Height * width / source.Width : height;
                    using (Bitmap thumbnail = new Bitmap(newWidth, newHeight))
                    using (Graphics graphics = Graphics.FromImage(thumbnail))
                    using (MemoryStream stream = new MemoryStream())
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(source, 0, 0, newWidth, newHeight);
                        // The output format follows the extension, not the source image's format.
                        thumbnail.Save(stream, GetFormat(extension));
                        return stream.ToArray();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        // 按扩展名取图片格式。
        private static ImageFormat GetFormat(string extension)
        {
            // A null or unknown extension gives JPEG; matching ignores case and needs the leading
            // dot, so "png" gives JPEG too.
            switch ((extension ?? string.Empty).ToLower())
            {
                case ".png":
                    return ImageFormat.Png;
                case ".gif":
                    return ImageFormat.Gif;
                case ".bmp":
                    return ImageFormat.Bmp;
                default:
                    return ImageFormat.Jpeg;
            }
        }

        #endregion
    }
}
