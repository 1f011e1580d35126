/*
 * Checks two drawing routines against synthetic bitmaps. One test reads Form1's private
 * CheckImageBlack through reflection to see which grid cells count as set. The other checks that
 * ImageHelper.MixLineImage returns an image the size of the background and leaves the source
 * pixels as they were.
 */
using System.Drawing;
using System.Reflection;
using Xunit;

namespace BadApple.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// Builds a bitmap whose upper-left quadrant is left and whose upper-right keeps the
        /// cleared right colour, with lowerLeft and lowerRight below. The lower and right
        /// rectangles use size minus half, so odd sizes leave no unpainted row or column: height 47
        /// gives 23 rows above and 24 below.
        /// </summary>
        static Bitmap Halves(int width, int height, Color left, Color right, Color lowerLeft, Color lowerRight)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(right);
                using (var brush = new SolidBrush(left)) g.FillRectangle(brush, 0, 0, width / 2, height / 2);
                using (var brush = new SolidBrush(lowerLeft)) g.FillRectangle(brush, 0, height / 2, width / 2, height - height / 2);
                using (var brush = new SolidBrush(lowerRight)) g.FillRectangle(brush, width / 2, height / 2, width - width / 2, height - height / 2);
            }
            return bitmap;
        }

        [Fact]
        public void CellsDarkerThanThresholdInRedAreSetOnTheFormGrid()
        {
            var form = new Form1(Point.Empty, 64, 48) { DrawingWidth = 8, DrawingHeight = 12, ColorThreshold = 128 };
            // Left: grey 100 above, blue below (red byte 0); right: grey 156 above, red below.
            var image = Halves(64, 48, Color.FromArgb(100, 100, 100), Color.FromArgb(156, 156, 156), Color.Blue, Color.Red);
            // The method is non-public, so it is found by reflection, and Invoke returns object,
            // hence the cast.
            var check = typeof(Form1).GetMethod("CheckImageBlack", BindingFlags.NonPublic | BindingFlags.Instance);
            var cells = (bool[,])check.Invoke(form, new object[] { image });
            // Cells of 8 by 12 over the 64 by 48 image give 64/8 = 8 columns and 48/12 = 4 rows,
            // indexed [x, y].
            Assert.Equal(8, cells.GetLength(0));
            Assert.Equal(4, cells.GetLength(1));
            for (int x = 0; x < 8; x++)
            {
                for (int y = 0; y < 4; y++)
                {
                    // Every left cell has a red byte of 100 or 0, below 128, and every right cell
                    // has 156 or 255, so exactly columns 0 to 3 must be set.
                    Assert.True(cells[x, y] == x < 4, "cell " + x + "," + y);
                }
            }
        }

        [Fact]
        public void MixLineImageDrawsBoundaryOverBackgroundAndLeavesSourceAlone()
        {
            var source = Halves(20, 20, Color.Black, Color.White, Color.Black, Color.White);
            var back = Halves(40, 40, Color.Blue, Color.Blue, Color.Blue, Color.Blue);
            var result = ImageHelper.MixLineImage(source, back, Color.Transparent, Color.Red);
            Assert.Equal(back.Size, result.Size);
            // The one-pixel line at source column 9 is stretched, and so blended, over columns 18-19.
            Color line = result.GetPixel(19, 20);
            Assert.True(line.R > 128 && line.B < 128, "line pixel " + line);
            // Columns 4 and 30 lie well away from the stretched line, so they must keep the
            // background blue exactly.
            Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(4, 20).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(30, 20).ToArgb());
            // Reading the source afterwards shows the call did not paint over its pixels on either
            // side of the boundary.
            Assert.Equal(Color.Black.ToArgb(), source.GetPixel(9, 5).ToArgb());
            Assert.Equal(Color.White.ToArgb(), source.GetPixel(10, 5).ToArgb());
        }
    }
}
