/*
 * Draws a scan graph whose pixels live in an unmanaged buffer, and lets the user point at a column
 * to pick a data record. A size change drops the current bitmap, records the new bitmap size and
 * raises ResizeEvent; the caller supplies a buffer through GraphBitmapPtr and a native graph
 * handle through QuickGraphHandle. The native library gives the plot rectangle and maps an x
 * position to an lba and timeout. Mouse moves show a small triangle marker above the plot, and
 * clicks inside it raise MouseDataClick with the mapped record.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using ATADevices;

namespace GUILib
{
    public class ScanGraph : Control
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Count of paints and the accumulated performance-counter ticks spent drawing the bitmap
        /// or black fill in OnPaint; they are public and never reset here.
        /// </summary>
        public uint __dbg_cycles_count = 0;
        public uint __dbg_time = 0;

        /// <summary>
        /// Native lookup of the record under column x. OnPaint and OnMouseClick treat an lba of -1
        /// or a timeout of -90 as nothing to show.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError=true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetDataFromX(IntPtr graph, int x, out long lba, out int timeout_ms);

        /// <summary>
        /// Native query for the plot rectangle inside the control, cached in __DrawingRegion by
        /// UpdateDrawingRegion.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError=true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetGraphDrawingRect(IntPtr graph, out int x, out int y, out int width, out int height);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        /// <summary>
        /// Backing delegates for the two public events, whose accessors add and remove handlers
        /// directly; raising goes through these fields.
        /// </summary>
        private EventHandler<ResizeEventArgs> ResizeEventHandler;
        public event EventHandler<ResizeEventArgs> ResizeEvent
        {
            add { ResizeEventHandler += value; }
            remove { ResizeEventHandler -= value; }
        }

        private EventHandler<GraphRecordArgs> MouseDataClickEvent;
        public event EventHandler<GraphRecordArgs> MouseDataClick
        {
            add { MouseDataClickEvent += value; }
            remove { MouseDataClickEvent -= value; }
        }

        /// <summary>
        /// Native graph handle, zero until QuickGraphHandle is set; while it is zero, the marker,
        /// clicks and region updates are skipped.
        /// </summary>
        private IntPtr __QuickGraphHandle = IntPtr.Zero;
        private Rectangle __DrawingRegion = new Rectangle();
        /// <summary>
        /// Gray brush with alpha 192, so the marker is drawn partly transparent over the graph.
        /// </summary>
        private System.Drawing.SolidBrush PointerBrush = new SolidBrush(Color.FromArgb(192, 170, 170, 170));

        #region Exported properties

        public ScanGraph()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bitmap containing the graph image.
        /// </summary>
        public IntPtr GraphBitmapPtr
        {
            // Zero disposes the current bitmap and repaints. A non-zero pointer is wrapped only
            // when no bitmap exists, so a second pointer is ignored until the bitmap is cleared or
            // a resize drops it.
            set
            {
                if (value == IntPtr.Zero)
                {
                    if (GraphBitmap != null)
                    {
                        GraphBitmap.Dispose();
                        GraphBitmap = null;
                        this.Invalidate();
                    }
                }
                else if (GraphBitmap == null)
                {
                    // Stride is width times 4 bytes, e.g. 800 pixels gives 3200 bytes per row. The
                    // buffer must hold width times height such premultiplied pixels and stay valid
                    // while the bitmap draws from it.
                    GraphBitmap = new System.Drawing.Bitmap
                        (__BitmapWidth, __BitmapHeight, (__BitmapWidth << 2), 
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb, value);
                    this.Invalidate();
                }
            }
        }

        public IntPtr QuickGraphHandle
        {
            set
            {
                __QuickGraphHandle = value;
                UpdateDrawingRegion();
            }
        }

        private void UpdateDrawingRegion()
        {
            // With no handle the previous rectangle stays in place.
            if (__QuickGraphHandle == IntPtr.Zero)
                return;

            int x, y, width, height;
            GetGraphDrawingRect(__QuickGraphHandle, out x, out y, out width, out height);
            __DrawingRegion.X = x;
            __DrawingRegion.Y = y;
            __DrawingRegion.Width = width;
            __DrawingRegion.Height = height;
        }

        #endregion 

        protected virtual void RaiseResizeEvent(ResizeEventArgs e)
        {
            if (this.ResizeEventHandler != null)
                this.ResizeEventHandler(this, e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // A zero width or height returns early, keeping the old bitmap and sizes rather than
            // building an empty one.
            if (this.Width == 0 || this.Height == 0)
                return;

            // Sizes are stored and the bitmap dropped before the event, so a handler that sets
            // GraphBitmapPtr gets a fresh bitmap of the new size. The region is reread after
            // handlers have run.
            this.__BitmapWidth = this.Width;
            this.__BitmapHeight = this.Height;
            if (GraphBitmap != null)
            {
                GraphBitmap.Dispose();
                GraphBitmap = null;
            }
            RaiseResizeEvent(new ResizeEventArgs(this.Width, this.Height));
            UpdateDrawingRegion();
            this.Invalidate();
        }

        #region Properties

        private int __BitmapWidth;
        public int BitmapWidth
        {
            get { return this.__BitmapWidth; }
            set
            {
                this.__BitmapWidth = value;
            }
        }

        private int __BitmapHeight;
        public int BitmapHeight
        {
            get { return this.__BitmapHeight; }
            set
            {
                this.__BitmapHeight = value;
            }
        }

        #endregion


        /// <summary>
        /// Left empty so the background is not erased before OnPaint, which covers the area with
        /// the bitmap or a black fill.
        /// </summary>
        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs pevent)
        {
        }

        private Bitmap GraphBitmap = null;
        private bool __ShowMousePointer;
        private int __MousePointerX;
        protected override void OnPaint(PaintEventArgs pe)
        {
            __dbg_cycles_count++;
            long here = 0;
            Timers.QueryPerformanceCounter(ref here);

            if (GraphBitmap != null)
                pe.Graphics.DrawImage(this.GraphBitmap, 0, 0);
            else
                pe.Graphics.FillRectangle(Brushes.Black, 0, 0, this.Width, this.Height);

            long here2 = 0;
            Timers.QueryPerformanceCounter(ref here2);
            __dbg_time += (uint)(here2 - here);

            // The marker needs a handle and a pointer strictly inside the plot; for a region at X
            // 10 with width 100, pointer x from 11 to 109 qualifies.
            if (__ShowMousePointer && __QuickGraphHandle != IntPtr.Zero &&
                __MousePointerX > __DrawingRegion.X && __MousePointerX < (__DrawingRegion.Width + __DrawingRegion.X))
            {
                long lba;
                int timeout;
                GetDataFromX(__QuickGraphHandle, __MousePointerX, out lba, out timeout);
                if (lba == -1 || timeout == -90)
                    return;

                // Closed triangle with its base five pixels above the plot, from x-3 to x+4, and
                // its tip one pixel above, inside the strip OnMouseMove invalidates.
                using (System.Drawing.Drawing2D.GraphicsPath pointerPath = new System.Drawing.Drawing2D.GraphicsPath(
                    new Point[] {
                        new Point(__MousePointerX - 3, __DrawingRegion.Y - 5),
                        new Point(__MousePointerX + 4, __DrawingRegion.Y - 5),
                        new Point(__MousePointerX, __DrawingRegion.Y - 1),
                        new Point(__MousePointerX - 3, __DrawingRegion.Y - 5)
                    },
                    new byte[] { 
                        (byte)System.Drawing.Drawing2D.PathPointType.Start,
                        (byte)System.Drawing.Drawing2D.PathPointType.Line,
                        (byte)System.Drawing.Drawing2D.PathPointType.Line,
                        (byte)(System.Drawing.Drawing2D.PathPointType.Line | System.Drawing.Drawing2D.PathPointType.CloseSubpath)
                    }))
                    pe.Graphics.FillPath(this.PointerBrush, pointerPath);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Uses the x stored by the last mouse move rather than the click position, with the
            // same inside-the-plot test as the marker.
            if (__ShowMousePointer && __QuickGraphHandle != IntPtr.Zero &&
                __MousePointerX > __DrawingRegion.X && __MousePointerX < (__DrawingRegion.Width + __DrawingRegion.X))
            {
                long lba;
                int timeout;
                GetDataFromX(__QuickGraphHandle, __MousePointerX, out lba, out timeout);
                // Sentinel results raise nothing, so handlers only see records the graph resolved.
                if (lba != -1 && timeout != -90)
                {
                    GraphRecordArgs r = new GraphRecordArgs(e.Button, lba, timeout);
                    if (this.MouseDataClickEvent != null)
                        this.MouseDataClickEvent(this, r);
                }
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The first move after entering shows the marker and turns on double buffering;
            // OnMouseLeave reverses both.
            if (!__ShowMousePointer)
            {
                __ShowMousePointer = true;
                this.DoubleBuffered = true;
            }

            // Only the 5-pixel strip above the plot's top is repainted, the band where the marker
            // sits.
            Rectangle r = new Rectangle(0, __DrawingRegion.Y - 5, this.Width, 5);
            __MousePointerX = e.X;
            this.Invalidate(r);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // No repaint is requested here, so a drawn marker stays until the next paint.
            __ShowMousePointer = false;
            this.DoubleBuffered = false;
        }

    }
}
