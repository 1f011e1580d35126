using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BadApple
{
    static class Program
    {
        /// <summary>
        /// Arguments: [rect|fill|ellipse] [cell size in pixels] [threshold 0-255]; a line on the
        /// console stops playback after the current frame.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string style = args.Length > 0 ? args[0] : "rect";
            int cellSize = args.Length > 1 ? int.Parse(args[1]) : 8;
            Form1 form = new Form1(new Point(0, 0), 640, 480);
            form.DrawingWidth = cellSize;
            form.DrawingHeight = cellSize;
            form.ColorThreshold = args.Length > 2 ? int.Parse(args[2]) : 128;
            form.DrawPen = new Pen(Color.White);
            form.DrawSolidBrush = new SolidBrush(Color.White);
            form.DrawRectOrElli = style != "ellipse";
            form.FillRect = style == "fill";
            Form1.play = true;
            // Playback blocks the UI thread inside OnPaint, so the stop comes from another thread.
            Thread stopper = new Thread(() =>
            {
                if (Console.ReadLine() != null)
                {
                    Form1.shouldContinue = false;
                }
            });
            stopper.IsBackground = true;
            stopper.Start();
            Application.Run(form);
        }
    }
}
