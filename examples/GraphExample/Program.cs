// Shows a SpeedGraph fed with read speeds and a ScanGraph showing a bitmap filled here. The graph
// handle describes the plot area to the renderer stand-in (see stubs/LLHelpers), so hovering and
// clicking the scan graph report the block and timing under the mouse in the title bar.
// Usage: GraphExample.exe [screenshot.png]   (under Xvfb: xvfb-run -a mono GraphExample.exe shot.png)
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GUILib;

class Program
{
    const int ScanWidth = 400, ScanHeight = 150;

    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form { Text = "Graphs", ClientSize = new Size(ScanWidth, 330) };
        SpeedGraph speed = new SpeedGraph { Bounds = new Rectangle(0, 0, ScanWidth, 170), BlockSize = 1, MaxX = 2000 };
        ScanGraph scan = new ScanGraph { Bounds = new Rectangle(0, 175, ScanWidth, ScanHeight) };
        form.Controls.Add(speed);
        form.Controls.Add(scan);

        // a bitmap with one column per 1000 blocks: green for fast reads, red for slow ones
        IntPtr pixels = Marshal.AllocHGlobal(ScanWidth * ScanHeight * 4);
        for (int x = 0; x < ScanWidth; x++)
            for (int y = 0; y < ScanHeight; y++)
                Marshal.WriteInt32(pixels, (y * ScanWidth + x) * 4, y < 10 ? unchecked((int)0xFF000000) : x % 97 == 0 ? unchecked((int)0xFFC00000) : unchecked((int)0xFF00A000));
        scan.GraphBitmapPtr = pixels;

        // graph view for the renderer stand-in: plot area, first block, blocks per pixel, timing
        IntPtr view = Marshal.AllocHGlobal(40);
        Marshal.Copy(new[] { 0, 10, ScanWidth, ScanHeight - 10 }, 0, view, 4);
        Marshal.WriteInt64(view, 16, 0);
        Marshal.WriteInt64(view, 24, 1000);
        Marshal.WriteInt32(view, 32, 3);
        scan.QuickGraphHandle = view;
        scan.MouseDataClick += (s, e) => form.Text = string.Format("Block {0}, {1} ms ({2} button)", e.Lba, e.TimeoutMs, e.MouseButtons);

        form.Shown += (s, e) =>
        {
            Random random = new Random(1);
            for (int x = 0; x < 1200; x++)
                speed.AddValue(new DataPoint(x, 60000000 + random.Next(15000000) - (x % 300 == 0 ? 40000000 : 0)), CursorDirection.Forward);
            if (args.Length > 0)
            {
                Timer timer = new Timer { Interval = 500 };
                timer.Tick += (t, a) =>
                {
                    timer.Stop();
                    using (Bitmap shot = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                    {
                        using (Graphics g = Graphics.FromImage(shot))
                            g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, form.ClientSize);
                        shot.Save(args[0]);
                    }
                    Console.WriteLine("Saved " + args[0]);
                    form.Close();
                };
                timer.Start();
            }
        };
        Application.Run(form);
        Marshal.FreeHGlobal(pixels);
        Marshal.FreeHGlobal(view);
    }
}
