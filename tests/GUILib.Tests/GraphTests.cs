/*
 * Checks the WinForms graphs by showing them in real forms and counting pixels: DrawToBitmap gives
 * a full repaint, while CopyFromScreen shows only what was actually painted. The SpeedGraph tests
 * add values forward and backward, then check the green plot through view switches, colour schemes
 * and clearing. The ScanGraph test hands the graph a bitmap and a 40-byte graph view in unmanaged
 * memory. It then checks the resize event, the hover marker and the block reported by a click.
 * Application.DoEvents runs queued paints before the pixels are read.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GUILib;
using Xunit;

namespace GUILib.Tests
{
    /// <summary>Runs the WinForms graphs in a real form (the tests run under Xvfb).</summary>
    public class GraphTests
    {
        /// <summary>
        /// Counts matching pixels of a full offscreen render, so the result does not depend on what
        /// is already painted on screen.
        /// </summary>
        static int CountPixels(Control control, Func<Color, bool> match)
        {
            using (Bitmap shot = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(shot, new Rectangle(0, 0, control.Width, control.Height));
                int count = 0;
                for (int x = 0; x < shot.Width; x++)
                    for (int y = 0; y < shot.Height; y++)
                        if (match(shot.GetPixel(x, y))) count++;
                return count;
            }
        }

        /// <summary>What the screen shows of the control: only what was repainted.</summary>
        static int CountScreenPixels(Control control, Func<Color, bool> match)
        {
            // The control's screen origin comes from PointToScreen, so the form must be shown and
            // visible for the copy to show the control.
            using (Bitmap shot = new Bitmap(control.Width, control.Height))
            {
                using (Graphics g = Graphics.FromImage(shot))
                    g.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, control.Size);
                int count = 0;
                for (int x = 0; x < shot.Width; x++)
                    for (int y = 0; y < shot.Height; y++)
                        if (match(shot.GetPixel(x, y))) count++;
                return count;
            }
        }

        /// <summary>Where the graph is drawn, after a full repaint.</summary>
        static bool[,] GreenMap(Control control)
        {
            using (Bitmap shot = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(shot, new Rectangle(0, 0, control.Width, control.Height));
                bool[,] map = new bool[shot.Width, shot.Height];
                for (int x = 0; x < shot.Width; x++)
                    for (int y = 0; y < shot.Height; y++)
                        map[x, y] = Green(shot.GetPixel(x, y));
                return map;
            }
        }

        /// <summary>
        /// For example, (0, 160, 0) counts as green and (120, 200, 120) does not.
        /// </summary>
        static bool Green(Color c) { return c.G > 100 && c.R < 60 && c.B < 60; }

        [Fact]
        public void SpeedGraphPaintsValuesAddedForwardAndBackward()
        {
            using (Form form = new Form { Width = 420, Height = 260 })
            {
                SpeedGraph graph = new SpeedGraph { Dock = DockStyle.Fill, BlockSize = 1, MaxX = 1000 };
                form.Controls.Add(graph);
                form.Show();
                Application.DoEvents();
                // A graph with no values draws no green.
                Assert.Equal(0, CountPixels(graph, Green));

                // Units 0 to 499 get forward values from 2,000,000 to 2,490,000, rising in steps
                // of 10,000 and repeating every 50 units. Units 999 down to 600 then get 1,000,000
                // going backward, so 500 to 599 stay empty.
                for (int x = 0; x < 500; x++)
                    graph.AddValue(new DataPoint(x, 2000000 + (x % 50) * 10000), CursorDirection.Forward);
                for (int x = 999; x >= 600; x--)
                    graph.AddValue(new DataPoint(x, 1000000), CursorDirection.Backward);
                Application.DoEvents();
                int drawn = CountPixels(graph, Green);
                Assert.True(drawn > 200, "graph pixels: " + drawn);
                // A full-repaint snapshot, compared after the view options are switched back.
                bool[,] before = GreenMap(graph);

                graph.ShowMaximums = true;
                graph.MinimalView = true;
                Application.DoEvents();
                Assert.True(CountPixels(graph, Green) > 100);

                // switched back, the graph is drawn as before
                graph.ShowMaximums = false;
                graph.MinimalView = false;
                // No DoEvents is needed here, because DrawToBitmap inside GreenMap repaints the
                // whole control itself.
                Assert.Equal(before, GreenMap(graph));

                graph.ColorScheme = new WhiteColorScheme();
                graph.Invalidate();
                Application.DoEvents();
                // The white scheme is expected to fill over 1000 near-white pixels.
                Assert.True(CountPixels(graph, c => c.R > 240 && c.G > 240 && c.B > 240) > 1000);

                graph.ClearValues();
                graph.ColorScheme = new BlackColorScheme();
                graph.Invalidate();
                Application.DoEvents();
                // After ClearValues, nothing green is left, also under the black scheme.
                Assert.Equal(0, CountPixels(graph, Green));

                // the last slot has no slot after it to mark
                graph.MaxX = 100000;
                // No assert follows: the call only has to not throw.
                graph.AddValue(new DataPoint(99999, 1000000), CursorDirection.Forward);
            }
        }

        [Fact]
        public void SpeedGraphShowsNewerValuesWrittenBackwardOverOlderOnes()
        {
            using (Form form = new Form { Width = 600, Height = 300 })
            {
                // plot 502 x 200 pixels at (1, 1): units 900..999 are columns 452..501
                SpeedGraph graph = new SpeedGraph { Width = 503, Height = 201, BlockSize = 1, MaxX = 1000, MinimalView = true };
                form.Controls.Add(graph);
                form.Show();
                // First 1.2M goes over units 999 to 600, then 1.6M over 999 to 900, again
                // backward. The later values must replace the older ones in those columns, not be
                // drawn beside them.
                for (int x = 999; x >= 600; x--)
                    graph.AddValue(new DataPoint(x, 1200000), CursorDirection.Backward);
                for (int x = 999; x >= 900; x--)
                    graph.AddValue(new DataPoint(x, 1600000), CursorDirection.Backward);
                Application.DoEvents();

                // with a top of 1.76M, 1.6M is at row 18 and 1.2M at row 63
                bool[,] map = GreenMap(graph);
                // Columns 455 to 499 keep away from the edges of the 452..501 span, and map[x + 1]
                // adds the plot's 1-pixel offset. Green above row 30 is the newer line and green
                // below it is the older one, so each column must show only the newer line.
                for (int x = 455; x < 500; x++)
                {
                    bool high = false, low = false;
                    for (int y = 10; y < 200; y++)
                        if (map[x + 1, y]) { if (y < 30) high = true; else low = true; }
                    Assert.True(high && !low, "column " + x);
                }
            }
        }

        /// <summary>
        /// Exposes the protected OnMouseMove and OnMouseClick so the test can move and click at any
        /// x, always with y at 2.
        /// </summary>
        class HoverableScanGraph : ScanGraph
        {
            public void Hover(int x) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, 2, 0)); }
            public void Click(int x) { OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, 2, 0)); }
        }

        [Fact]
        public void ScanGraphShowsBitmapAndReportsBlockUnderTheMouse()
        {
            using (Form form = new Form { Width = 300, Height = 200 })
            {
                HoverableScanGraph graph = new HoverableScanGraph { Width = 200, Height = 100 };
                ResizeEventArgs resized = null;
                graph.ResizeEvent += (s, e) => resized = e;
                form.Controls.Add(graph);
                form.Show();
                graph.Size = new Size(160, 80);
                // ResizeEvent is expected to report the new size when Size changes after the form
                // is shown.
                Assert.Equal(160, resized.Width);
                Assert.Equal(80, resized.Height);

                // Every 4-byte pixel is set to one value that the count below treats as blue. Over
                // 160 × 70 = 11200 such pixels are expected.
                IntPtr pixels = Marshal.AllocHGlobal(160 * 80 * 4);
                for (int i = 0; i < 160 * 80; i++) Marshal.WriteInt32(pixels, i * 4, unchecked((int)0xFF0000FF));
                graph.GraphBitmapPtr = pixels;
                Application.DoEvents();
                Assert.True(CountPixels(graph, c => c.B > 200 && c.R < 50) > 160 * 70);

                // graph view of the renderer stand-in: plot area x 10..109 from row 20, 100 blocks a pixel
                IntPtr view = Marshal.AllocHGlobal(40);
                int[] rect = { 10, 20, 100, 50 };
                Marshal.Copy(rect, 0, view, 4);
                Marshal.WriteInt64(view, 16, 5000);
                Marshal.WriteInt64(view, 24, 100);
                Marshal.WriteInt32(view, 32, 42);
                graph.QuickGraphHandle = view;

                GraphRecordArgs clicked = null;
                graph.MouseDataClick += (s, e) => clicked = e;
                // x 5 lies left of the plot area, which starts at x 10, so neither the hover nor
                // the click reports a block.
                graph.Hover(5);
                graph.Click(5);
                Assert.Null(clicked);

                // the marker above the plot shows once the mouse move is painted
                Application.DoEvents();
                graph.Hover(30);
                Application.DoEvents();
                // The marker comes from the paint that follows the hover, so the screen copy is
                // read only after that paint has run.
                Assert.True(CountScreenPixels(graph, c => c.R > 100 && c.G > 100) > 0);
                graph.Click(30);
                // x 30 is 20 pixels into the plot area, so 5000 + 20 × 100 = 7000 is expected,
                // with the timing 42 from offset 32.
                Assert.Equal(5000 + 20 * 100, clicked.Lba);
                Assert.Equal(42, clicked.TimeoutMs);
                Assert.Equal(MouseButtons.Left, clicked.MouseButtons);

                // The pointer is cleared and the form closed before the unmanaged blocks are
                // freed, so no later paint reads freed memory.
                graph.GraphBitmapPtr = IntPtr.Zero;
                form.Close();
                Marshal.FreeHGlobal(pixels);
                Marshal.FreeHGlobal(view);
            }
        }
    }
}
