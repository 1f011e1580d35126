/*
 * Draws outline edges of a source image over a background: a canvas the size of the source is
 * filled with backColor, each source pixel is classed light or dark by GetAvg against 95, and a
 * pixel whose class differs from its right or lower neighbour is set to lineColor on the canvas.
 * The background is then drawn and the canvas is stretched over it into a new 32-bit ARGB bitmap
 * that the caller owns. Each call appends its elapsed milliseconds to a static log writer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace BadApple
{
    public class ImageHelper
    {
        public static Bitmap MixLineImage(Bitmap bmpSrc, Bitmap bmpBack, Color backColor, Color lineColor)
        {
            DateTime t1 = DateTime.Now;
            Bitmap result = new Bitmap(bmpBack.Width, bmpBack.Height, PixelFormat.Format32bppArgb);
            // The canvas takes the source's size, and the source is locked with that same
            // rectangle.
            using (Bitmap bmp = new Bitmap(bmpSrc.Width, bmpSrc.Height, PixelFormat.Format32bppArgb))
            {
                using (SolidBrush brush = new SolidBrush(backColor))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.FillRectangle(brush, 0, 0, bmp.Width, bmp.Height);
                    }
                }
                #region 线条处理
                // As 32bpp ARGB each pixel is blue, green, red, alpha bytes, so one pixel is 4
                // bytes.
                BitmapData data1 = bmpSrc.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte[] buff1 = new byte[bmp.Height * data1.Stride];
                Marshal.Copy(data1.Scan0, buff1, 0, buff1.Length);
                BitmapData data2 = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte[] buff2 = new byte[buff1.Length];
                Marshal.Copy(data2.Scan0, buff2, 0, buff2.Length);

                // Stopping one short of the last column and row keeps the right and lower
                // neighbour reads in bounds; that column and row keep backColor.
                for (int x = 0; x < bmp.Width - 1; x++)
                {
                    for (int y = 0; y < bmp.Height - 1; y++)
                    {
                        int thisIndex = y * data1.Stride + x * 4;
                        int thisGreenIndex = y * data1.Stride + x * 4 + 1;
                        int thisRedIndex = y * data1.Stride + x * 4 + 2;
                        // E.g. a pixel of (100, 100, 100) gives 300 >> 2 = 75, not above 95, so
                        // flag 0.
                        int flag1 = (GetAvg(buff1[thisIndex], buff1[thisGreenIndex], buff1[thisRedIndex]) > 95) ? 255 : 0;
                        int flag2 = (GetAvg(buff1[thisIndex + 1 * 4], buff1[thisGreenIndex + 1 * 4], buff1[thisRedIndex + 1 * 4]) > 95) ? 255 : 0;
                        int flag3 = (GetAvg(buff1[thisIndex + data1.Stride], buff1[thisGreenIndex + data1.Stride], buff1[thisRedIndex + data1.Stride]) > 95) ? 255 : 0;
                        if (flag1 != flag2)
                        {
                            buff2[thisIndex] = lineColor.B;
                            buff2[thisGreenIndex] = lineColor.G;
                            buff2[thisRedIndex] = lineColor.R;
                            // thisRedIndex + 1 is the alpha byte of the same 32bpp pixel.
                            buff2[thisRedIndex + 1] = lineColor.A;
                        }
                        if (flag1 != flag3)
                        {
                            buff2[thisIndex] = lineColor.B;
                            buff2[thisGreenIndex] = lineColor.G;
                            buff2[thisRedIndex] = lineColor.R;
                            buff2[thisRedIndex + 1] = lineColor.A;
                        }
                    }
                }

                // The source bytes are written back unchanged before it is unlocked.
                Marshal.Copy(buff1, 0, data1.Scan0, buff1.Length);
                bmpSrc.UnlockBits(data1);
                Marshal.Copy(buff2, 0, data2.Scan0, buff2.Length);
                bmp.UnlockBits(data2);

                #endregion

                using (Graphics g = Graphics.FromImage(result))
                {
                    g.DrawImage(bmpBack, 0, 0);
                    // Stretches the canvas from the source size to the background size; wherever
                    // backColor has alpha below 255, the background shows through.
                    g.DrawImage(bmp, new Rectangle(Point.Empty, bmpBack.Size), new Rectangle(Point.Empty, bmp.Size), GraphicsUnit.Pixel);
                }
            }
            g_writer.WriteLine((DateTime.Now.Subtract(t1)).TotalMilliseconds);
            g_writer.Flush();
            return result;
        }
        /// <summary>
        /// Shifts by 2, dividing by 4 rather than 3, so white gives 765 &gt;&gt; 2 = 191, the
        /// largest result, and the sum always fits in a byte.
        /// </summary>
        private static byte GetAvg(byte b, byte g, byte r)
        {
            return (byte)((r + g + b) >> 2);
        }

        /// <summary>
        /// Created when the class is first used; the StreamWriter(path) constructor overwrites
        /// Log.log in the working directory, and each call flushes its line.
        /// </summary>
        static StreamWriter g_writer = new StreamWriter("Log.log");
    }
}
