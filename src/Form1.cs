/*
 * Plays a list of stored frames as a grid of dots or boxes on a borderless, topmost window whose
 * black pixels are see-through because black is the TransparencyKey. On load, if the cache file is
 * missing, numbered JPEG files are read, kept as their encoded bytes, and written to the cache
 * with BinaryFormatter. When the form paints while the static play flag is set, it reads the list
 * back, starts the wave file, and runs each frame through ShowImage. ShowImage shrinks the frame
 * to one pixel per grid cell, marks dark cells by their red byte, and draws a shape for each,
 * pacing frames to about 61 ms. The static shouldContinue flag can end playback between frames,
 * and the form closes when the loop ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace BadApple
{
    public class Form1 : Form
    {
        /// <summary>
        /// Disposed in Dispose; InitializeComponent never assigns it, so it stays null unless
        /// components are added.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Position and size are set after InitializeComponent so they replace the designer's
        /// ClientSize; the designer's Manual StartPosition lets DesktopLocation take effect.
        /// </summary>
        public Form1(Point FormDesktopLocation, int FormWidth, int FormHeight)
        {
            InitializeComponent();
            this.DesktopLocation = FormDesktopLocation;
            this.Width = FormWidth;
            this.Height = FormHeight;
        }
        #region 属性
        public int DotPitchX { get; set; }
        public int DotPitchY { get; set; }
        /// <summary>
        /// A cell counts as dark when its red byte (0 to 255) is below this, so 0 marks no cell and
        /// 256 marks every cell.
        /// </summary>
        public int ColorThreshold { get; set; }
        public Pen DrawPen { get; set; }
        public SolidBrush DrawSolidBrush { get; set; }
        public Point FormDesktopLocation { get; set; }
        public int FormWidth { get; set; }
        public int FormHeight { get; set; }
        /// <summary>
        /// Cell size in pixels; the form's Width and Height are divided by these, so they must be
        /// nonzero before the first frame.
        /// </summary>
        public int DrawingWidth { get; set; }
        public int DrawingHeight { get; set; }
        /// <summary>
        /// Only read when DrawRectOrElli is true: chooses filled rectangles over outlines.
        /// </summary>
        public bool FillRect { get; set; }
        /// <summary>
        /// True draws rectangles per dark cell, false draws ellipse outlines with DrawPen.
        /// </summary>
        public bool DrawRectOrElli { get; set; }
        #endregion

        #region 私有方法
        /// <summary>
        /// Returns a [column, row] grid where true means the scaled pixel's red byte is below
        /// ColorThreshold.
        /// </summary>
        private bool[,] CheckImageBlack(Image image)
        {
            Bitmap bitmap = new Bitmap(image);
            // Integer division gives the grid size; e.g. Width 551 and DrawingWidth 10 give 55
            // columns, and the leftover pixels get no cell.
            bitmap = ChangeSize(bitmap, Width / DrawingWidth, Height / DrawingHeight);
            int width = bitmap.Width;
            int height = bitmap.Height;
            bool[,] blackPoint = new bool[width, height];
            Rectangle rect = new Rectangle(0, 0, width, height);
            //24 bpp
            BitmapData bmpData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            //First address 
            IntPtr ptr = bmpData.Scan0;

            // Stride includes any row padding, so rows are addressed by Stride rather than width *
            // 3.
            int bytes = bmpData.Stride * height;
            byte[] rgbValue = new byte[bytes];
            //Copy the values to an array 
            Marshal.Copy(ptr, rgbValue, 0, bytes);

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    // Format24bppRgb stores each pixel as blue, green, red bytes, so offset 2 is
                    // red and only red is compared.
                    if (rgbValue[i * bmpData.Stride + 3 * j + 2] < ColorThreshold)
                    {
                        blackPoint[j, i] = true;
                    }
                    else
                    {
                        blackPoint[j, i] = false;
                    }
                }
            }
            bitmap.UnlockBits(bmpData);
            bitmap.Dispose();
            return blackPoint;
        }
        /// <summary>
        /// Disposes the image it is given, so callers must not use that image afterwards.
        /// </summary>
        private Image GetThumbnail(Image image, int width, int height)
        {
            Image.GetThumbnailImageAbort callback = new Image.GetThumbnailImageAbort(ThumbnailCallback);
            Image thumbnail = image.GetThumbnailImage(width, height, callback, IntPtr.Zero);
            image.Dispose();
            return thumbnail;
        }

        /// <summary>
        /// GetThumbnailImage needs an abort callback; returning false never cancels the thumbnail.
        /// </summary>
        public bool ThumbnailCallback()
        {
            return false;
        }
        /// <summary>
        /// OnPaint returns at once until this is true; both flags are static, so they apply to
        /// every instance and need no form reference.
        /// </summary>
        public static bool play = false;
        public static bool shouldContinue = true;
        /// <summary>
        /// Copies the thumbnail into a new Bitmap so the thumbnail can be disposed; the passed
        /// bitmap is disposed by GetThumbnail.
        /// </summary>
        private Bitmap ChangeSize(Bitmap image, int x, int y)
        {
            using (Image thumbnail = GetThumbnail(image, x, y))
            {
                return new Bitmap(thumbnail);
            }
        }
        /// <summary>
        /// Draws into an offscreen bitmap cleared to black, which the TransparencyKey hides, then
        /// copies it to the window with CreateGraphics in one step.
        /// </summary>
        private void ShowImage(byte[] imageBytes, PaintEventArgs e)
        {
            System.Diagnostics.Stopwatch watcher = new System.Diagnostics.Stopwatch();
            watcher.Start();
            Image frame = ByteArrayToImage(imageBytes);
            bool[,] bp = CheckImageBlack(frame);
            frame.Dispose();
            int width = bp.GetLength(0);
            int height = bp.GetLength(1);
            Bitmap bitmap = new Bitmap(Width, Height);
            Graphics graphic = Graphics.FromImage(bitmap);
            graphic.Clear(Color.Black);
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    if (bp[i, j])
                    {
                        if (DrawRectOrElli)
                        {
                            if (FillRect)
                            {
                                // Width and height minus one leave a one-pixel gap; with a
                                // 10-pixel cell, cell (2, 3) fills 9 by 9 at (20, 30).
                                graphic.FillRectangle(DrawSolidBrush, i * DrawingWidth, j * DrawingHeight, DrawingWidth - 1, DrawingHeight - 1);
                            }
                            else
                            {
                                graphic.DrawRectangle(DrawPen, i * DrawingWidth, j * DrawingHeight, DrawingWidth - 1, DrawingHeight - 1);
                            }
                        }
                        else
                        {
                            // Ellipses use the full cell size, so neighbouring outlines can touch.
                            graphic.DrawEllipse(DrawPen, i * DrawingWidth, j * DrawingHeight, DrawingWidth, DrawingHeight);
                        }
                    }
                }
            }

            using (Graphics window = CreateGraphics())
            {
                window.DrawImage(bitmap, 0, 0);
            }
            graphic.Dispose();
            bitmap.Dispose();
            watcher.Stop();
            Console.WriteLine(watcher.ElapsedMilliseconds);
            // Sleeps for what is left of 61 ms; e.g. 20 ms of work sleeps 41 ms, and 61 ms or more
            // sleeps 0.
            System.Threading.Thread.Sleep(61 - watcher.ElapsedMilliseconds > 0 ? (int)(61 - watcher.ElapsedMilliseconds) : 0);
        }
        #endregion

        #region 公有方法
        public static Image ByteArrayToImage(byte[] imageBytes)
        {
            // The stream stays open for the image's lifetime, as GDI+ expects.
            MemoryStream ms = new MemoryStream(imageBytes);
            return Image.FromStream(ms);
        }
        /// <summary>
        /// Saving in the image's RawFormat keeps the JPEG's own encoding rather than converting it.
        /// </summary>
        public static byte[] ImageToByteArray(Image image)
        {
            MemoryStream ms = new MemoryStream();
            image.Save(ms, image.RawFormat);
            return ms.ToArray();
        }
        #endregion

        /// <summary>
        /// The cache is built only when absent, so an existing file is reused even if the image
        /// folder has changed.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            if (!File.Exists(Application.StartupPath + "\\BadApplePics.dat"))
                ImageSerialize();
        }

        /// <summary>
        /// Reads PIC1.jpg through PIC3469.jpg; a missing file throws from Image.FromFile before the
        /// cache file is opened, so no partial cache is written.
        /// </summary>
        private static void ImageSerialize()
        {
            var imagesBytes = new System.Collections.Generic.List<byte[]>();
            string imagesDir = System.IO.Path.Combine(Application.StartupPath, "BadAppleImages");
            for (int i = 1; i < 3470; i++)
            {
                string path = System.IO.Path.Combine(imagesDir, @"PIC" + i + ".jpg");
                var image = Image.FromFile(path);
                imagesBytes.Add(ImageToByteArray(image));
                // Disposing after copying the bytes releases the file that Image.FromFile keeps
                // open.
                image.Dispose();
            }

            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (var fstreamserialize = new FileStream(Application.StartupPath + "\\BadApplePics.dat", FileMode.Create))
            {
                binaryFormatter.Serialize(fstreamserialize, imagesBytes);
            }
        }

        /// <summary>
        /// Maps a type name starting with the List&lt;byte[]&gt; prefix to that type and throws
        /// SerializationException for any other name it is asked to bind.
        /// </summary>
        private sealed class FrameListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName != null && typeName.StartsWith("System.Collections.Generic.List`1[[System.Byte[],", StringComparison.Ordinal))
                {
                    return typeof(System.Collections.Generic.List<byte[]>);
                }
                throw new SerializationException("Unexpected type: " + typeName);
            }
        }

        /// <summary>
        /// The whole playback runs inside this paint call on the UI thread, so the window handles
        /// no other messages until it ends; the cache is read again on each paint while play is
        /// true.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!play)
                return;
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new FrameListBinder();
            System.Collections.Generic.List<byte[]> arrays;
            using (var fstreamdeserialize = new FileStream(Application.StartupPath + "\\BadApplePics.dat", FileMode.Open))
            {
                arrays = (System.Collections.Generic.List<byte[]>)binaryFormatter.Deserialize(fstreamdeserialize);
            }

            // SoundPlayer.Play returns at once and plays in the background, so sound and frames
            // line up only through the fixed pacing in ShowImage.
            System.Media.SoundPlayer player = new System.Media.SoundPlayer(Application.StartupPath + "\\Bad_Apple.wav");
            player.Play();
            foreach (var imagebyte in arrays)
            {
                ShowImage(imagebyte, e);
                if (!shouldContinue)
                {
                    player.Stop();
                    break;
                }
            }
            // Reached after the last frame or after shouldContinue stopped the loop.
            Close();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(551, 346);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Form1";
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.Black;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
