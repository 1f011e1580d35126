/*
 * Runs the built program end to end as a separate Mono process. Each test gets a fresh temporary
 * folder holding a copy of the executable and a silent wav, then writes a BinaryFormatter data
 * file or a folder of numbered JPEGs and calls Run. Run captures the output, counts all-digit
 * lines as played frames, and can write one line to the program's input after the first of them to
 * stop playback early. Dispose deletes the folder, so no test sees another's files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace BadApple.Tests
{
    /// <summary>
    /// Starts the built BadApple.exe under Mono in a temporary folder that holds the test's own
    /// data file and wav, as a user would start it.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The GUID is new per instance, and xUnit builds a new instance for each test, so the
        /// constructor and Dispose run around every test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "badapple-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            File.Copy(typeof(Form1).Assembly.Location, Path.Combine(dir, "BadApple.exe"));
            // One second of silent 8 kHz 8-bit mono PCM.
            using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "Bad_Apple.wav"))))
            {
                // The RIFF size 36 + 8000 counts "WAVE" (4 bytes), the 24-byte fmt chunk, the
                // 8-byte data header and the 8000 sample bytes. Write(char[]) emits one byte per
                // ASCII character.
                w.Write("RIFF".ToCharArray()); w.Write(36 + 8000); w.Write("WAVEfmt ".ToCharArray());
                // The 16-byte format body is PCM tag 1, one channel, 8000 samples per second, and
                // a byte rate of 8000 because each sample is one byte.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000);
                w.Write((short)1); w.Write((short)8); w.Write("data".ToCharArray()); w.Write(8000);
                // Unsigned 8-bit PCM centres on 128, so 8000 such bytes make one second of
                // silence.
                w.Write(Enumerable.Repeat((byte)128, 8000).ToArray());
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static Bitmap Frame(bool dark, int size)
        {
            var bitmap = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(dark ? Color.Black : Color.White);
            }
            return bitmap;
        }

        void Pack(object frames)
        {
            using (var f = File.Create(Path.Combine(dir, "BadApplePics.dat")))
            {
                new BinaryFormatter().Serialize(f, frames);
            }
        }

        static List<byte[]> Frames(int count)
        {
            // Frame i is black when i is even and white when odd, 64 pixels square, and is
            // converted with the program's own Form1.ImageToByteArray.
            return Enumerable.Range(0, count).Select(i => Form1.ImageToByteArray(Frame(i % 2 == 0, 64))).ToList();
        }

        /// <summary>
        /// Runs the program; sends a line to its input after the first frame when stop is set, and
        /// kills it when it is still running after wait milliseconds.
        /// </summary>
        (int exit, int frames, string output) Run(bool stop, int wait = 120000)
        {
            // The arguments are passed as they stand, and the working directory is the temporary
            // folder, so the program finds its data and wav there.
            var info = new ProcessStartInfo("mono", "BadApple.exe fill 8 128")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono match file names regardless of case and path separator.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var lines = new List<string>();
            using (var process = new Process { StartInfo = info })
            {
                process.OutputDataReceived += (s, e) =>
                {
                    // Null Data marks the end of the stream.
                    if (e.Data == null)
                    {
                        return;
                    }
                    // The handler runs on a pool thread, so lines is locked both here and when the
                    // results are read.
                    lock (lines)
                    {
                        lines.Add(e.Data);
                        // The line is sent only once: the count is 1 and the line just added is
                        // itself a timing line, so non-timing lines after the first frame send
                        // nothing more.
                        if (stop && lines.Count(IsTiming) == 1 && IsTiming(e.Data))
                        {
                            process.StandardInput.WriteLine();
                        }
                    }
                };
                var errors = new System.Text.StringBuilder();
                process.ErrorDataReceived += (s, e) => errors.AppendLine(e.Data);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Kill happens only after the timeout. The parameterless WaitForExit that follows
                // also waits until the redirected output has been read to its end, so lines is
                // complete before counting.
                if (!process.WaitForExit(wait))
                {
                    process.Kill();
                }
                process.WaitForExit();
                lock (lines)
                {
                    // output puts the standard error text after the joined standard output, so a
                    // message from either stream can be searched.
                    return (process.ExitCode, lines.Count(IsTiming), string.Join("\n", lines) + errors);
                }
            }
        }

        static bool IsTiming(string line)
        {
            // Any non-empty line made only of digits counts as one frame, and all other output is
            // ignored.
            return line.Length > 0 && line.All(char.IsDigit);
        }

        [Fact]
        public void PlaysEveryFrameAndClosesByItself()
        {
            Pack(Frames(3));
            var run = Run(false);
            Assert.Equal(0, run.exit);
            Assert.Equal(3, run.frames);
        }

        [Fact]
        public void LineOnInputStopsPlaybackEarly()
        {
            Pack(Frames(100));
            var run = Run(true);
            Assert.Equal(0, run.exit);
            // The upper bound of 99 shows playback ended before the last of the 100 frames.
            Assert.InRange(run.frames, 1, 99);
        }

        [Fact]
        public void DataFileOfAnotherTypeIsRefused()
        {
            // A list of strings is not a list of byte arrays, so the program must report an
            // unexpected type and play nothing.
            Pack(new List<string> { "PIC1" });
            // Mono prints the exception from OnPaint and then usually, not always, closes the form.
            var run = Run(false, 10000);
            Assert.Contains("Unexpected type", run.output);
            Assert.Equal(0, run.frames);
        }

        [Fact]
        public void FirstStartPacksTheImagesInPicOrder()
        {
            string images = Directory.CreateDirectory(Path.Combine(dir, "BadAppleImages")).FullName;
            // Odd-numbered PIC files are black and even ones white, and no data file exists, so
            // the program has to build it from this folder.
            for (int i = 1; i < 3470; i++)
            {
                using (var frame = Frame(i % 2 == 1, 4))
                {
                    frame.Save(Path.Combine(images, "PIC" + i + ".jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            Assert.Equal(0, Run(true).exit);
            List<byte[]> packed;
            using (var f = File.OpenRead(Path.Combine(dir, "BadApplePics.dat")))
            {
                packed = (List<byte[]>)new BinaryFormatter().Deserialize(f);
            }
            Assert.Equal(3469, packed.Count);
            for (int i = 0; i < packed.Count; i++)
            {
                using (var frame = new Bitmap(new MemoryStream(packed[i])))
                {
                    // Packed index i must hold PIC(i + 1), which is dark when i is even. In name
                    // order, index 2 would be PIC100, which is white, and the check would fail.
                    // Comparing the red byte to 128 tolerates JPEG loss.
                    Assert.True(frame.GetPixel(1, 1).R < 128 == (i % 2 == 0), "frame " + (i + 1));
                }
            }
        }
    }
}
