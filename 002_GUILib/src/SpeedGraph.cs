/*
 * Plots a running throughput curve in a WinForms control. AddValue stores each sample in a fixed
 * slot table at X / BlockSize; every pixel column reduces its run of slots to a left and a right Y
 * vertex, and OnPaint joins those vertices into a line over a guide grid with captions.
 * GetCurrentVScale derives the vertical scale from the largest stored value. When that scale or
 * the horizontal one changes, ReScaleGraph rebuilds all columns and guides; otherwise only the
 * sample's column is recomputed and a narrow strip repainted. MaxX and BlockSize act as divisors,
 * so both must be nonzero before samples arrive.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
namespace GUILib
{
    public class SpeedGraph : Control
    {
        #region static vars
        /// <summary>
        /// Markers stored both as slot values and as vertex Y: UNKNOWN breaks the line at that
        /// point, and SKIPPED marks a slot with no sample, which column reduction passes over.
        /// </summary>
        private const int UNKNOWN_VALUE = -1;
        private const int SKIPPED_VALUE = -2;
        /// <summary>
        /// Capacity of the slot table; a sample whose X / BlockSize reaches it is dropped.
        /// MAX_GRAPH_VERTEX is the number of pixel columns the vertex arrays hold.
        /// </summary>
        private const int MAX_GRAPH_DATA = 100000;
        private const int MAX_GRAPH_VERTEX = 5000;
        /// <summary>
        /// The guide arrays get one entry more than these counts because guide 0 sits on the axis
        /// itself.
        /// </summary>
        private const int MAX_HORIZONTAL_GUIDES = 10;
        private const int MAX_VERTICAL_GUIDES = 5;
        private const string FONT_FAMILY = "Tahoma";
        private const int FONT_SIZE = 8;
        #endregion
        #region GraphVariables
        /// <summary>
        /// Supplies every pen and brush OnPaint uses.
        /// </summary>
        private ISpeedGraphColorScheme __ColorScheme = new BlackColorScheme();

        /// <summary>
        /// Per pixel column: the Y of the column's first level (left) and last level (right).
        /// OnPaint draws from left to right inside a column, then from right to the next column's
        /// left. X holds the absolute pixel x.
        /// </summary>
        private PointF[] __GraphVertexLeft;
        private PointF[] __GraphVertexRight;
        /// <summary>
        /// One slot per BlockSize units of X, holding the latest sample that fell into it.
        /// </summary>
        private DataPoint[] __GraphData;
        /// <summary>
        /// Width of one slot in X units.
        /// </summary>
        private int __BlockSize;
        private Rectangle __DrawingRect = new Rectangle();
        private Rectangle __GraphBorder = new Rectangle();
        /// <summary>
        /// The X value that maps to the right edge of the drawing area.
        /// </summary>
        private long __MaxX;
        /// <summary>
        /// Top of the vertical range in value units, set by GetCurrentVScale; it stays 0 while no
        /// positive sample exists.
        /// </summary>
        private long __MaxY;
        /// <summary>
        /// Lower bound for the vertical range; -1 means no bound is set.
        /// </summary>
        private long __MinMaxY = -1;
        private Random r = new Random();
        #region Guides
        /// <summary>
        /// Divisor for the Y captions, paired with the unit text in measure: 1, 1000 or 1,000,000
        /// from RecalcMeasures, or 1 under a custom measure.
        /// </summary>
        private int devider = 1;
        private int HGuidesCount;
        private int VGuidesCount;
        private int[] HGuides;// In pixels
        /// <summary>
        /// Raw value at each horizontal guide, before the caption divisor is applied.
        /// </summary>
        private long[] HGuideCaptions;
        private int[] VGuides;// In pixels
        private string measure = "";
        private bool useCustomMeasure = false;
        /// <summary>
        /// Divides only the X-axis captions, so X can be labelled in a different unit than the
        /// samples use.
        /// </summary>
        private double vGuideCaptionDevider = 1.0;
        private string horizontalMeasure = "";
        public double VGuideCaptionDevider
        {
            get
            {
                return vGuideCaptionDevider;
            }
            set
            {
                vGuideCaptionDevider = value;
            }
        }
        #endregion
        /// <summary>
        /// Pixels per value unit and X units per pixel column, cached so CheckScale can tell when a
        /// full rebuild is due.
        /// </summary>
        private float __CurrentVScale;
        private float __CurrentHScale;
        #region Font-Dependent Settings
        /// <summary>
        /// Margins counted in characters: left, top and right multiply the measured width or height
        /// of a digit, and BOTTOM_MARGIN leaves one and a half text lines for the X captions.
        /// Changes apply at the next OnSizeChanged.
        /// </summary>
        public int LEFT_MARGIN = 7;
        public int TOP_MARGIN = 1;
        public float BOTTOM_MARGIN = 1.5F;
        public int RIGHT_MARGIN = 7;
        private float FontChrWidth;
        private float FontChrHeight;
        #endregion
        private PointF lastPoint = new PointF(0, 0);
        private PointF newPoint = new Point(0, 0);
        private bool showCurrentPosition = false;
        /// <summary>
        /// Column and right-vertex Y of the last column drawn without snapping. AddValue keeps them
        /// between calls so its one-pixel smoothing continues from call to call; ReScaleGraph uses
        /// locals for the same role.
        /// </summary>
        private long __LastNotCorrectedX;
        private float __LastNotCorrectedValue;

        private CursorDirection __LastCursorDirection;

        private int currentPointerX = -1;    // Current value pointer (in pixels)

        /// <summary>
        /// Switches column reduction to peak-and-floor per column, and painting to the matching
        /// style.
        /// </summary>
        private bool showMaximums = false;
        #endregion
        #region GraphProperties
        public SpeedGraph()
        {
            // Painting goes to an off-screen buffer first, so the many short segments don't
            // flicker.
            DoubleBuffered = true;
            // The slot table is allocated once; ClearValues then fills it and builds the vertex
            // arrays.
            __GraphData = new DataPoint[MAX_GRAPH_DATA];
            ClearValues();

            HGuides = new int[MAX_HORIZONTAL_GUIDES + 1];
            HGuideCaptions = new long[MAX_HORIZONTAL_GUIDES + 1];
            VGuides = new int[MAX_VERTICAL_GUIDES + 1];

            // The margins in OnSizeChanged are multiples of this measured digit size, so the font
            // set here fixes the layout. Assigning Font later does not measure again.
            Font = new Font(new FontFamily(FONT_FAMILY), FONT_SIZE);
            using (Graphics graph = this.CreateGraphics())
            {
                SizeF chrSize = graph.MeasureString("0", Font);
                FontChrWidth = chrSize.Width;
                FontChrHeight = chrSize.Height;
            }
        }
        /// <summary>
        /// Empties the graph: every slot becomes SKIPPED and every column UNKNOWN, so nothing is
        /// drawn. It neither calls Invalidate nor touches the cached scales.
        /// </summary>
        public void ClearValues()
        {
            for (int i = 0; i < MAX_GRAPH_DATA; i++)
            {
                __GraphData[i].Value = SKIPPED_VALUE;
            }
            __GraphVertexLeft = new PointF[MAX_GRAPH_VERTEX];
            __GraphVertexRight = new PointF[MAX_GRAPH_VERTEX];
            for (int i = 0; i < MAX_GRAPH_VERTEX; i++)
            {
                __GraphVertexLeft[i].Y = UNKNOWN_VALUE;
                __GraphVertexRight[i].Y = UNKNOWN_VALUE;
            }
        }
        #endregion



        #region Graph Developer Options
        /// <summary>
        /// Stores one sample and, where possible, updates only its column. The pixel column is X *
        /// Width / MaxX; for example, X 500,000 with MaxX 1,000,000 and Width 400 gives column 200.
        /// If the new data changes either scale, CheckScale rebuilds everything and this method
        /// stops there. The cursor direction decides which neighbour column is blanked and which
        /// strip is repainted.
        /// </summary>
        public void AddValue(DataPoint new_value, CursorDirection cursorDirection)
        {
            this.__LastCursorDirection = cursorDirection;

            long x = new_value.X * __DrawingRect.Width / __MaxX;
            // A sample beyond the slot table is ignored; only the recorded direction has changed
            // by then.
            if (new_value.X / __BlockSize >= MAX_GRAPH_DATA)
            {
                return;
            }

            // A later sample in the same slot replaces the earlier one.
            __GraphData[new_value.X / __BlockSize] = new_value;
            switch (cursorDirection)
            {
                case CursorDirection.Forward:
                    // Moving forward, the slot after the sample becomes unknown, so the column at
                    // the cursor front reads unknown and no line runs ahead of the newest data.
                    // The last slot has no slot after it.
                    if (new_value.X / __BlockSize + 1 < MAX_GRAPH_DATA)
                        __GraphData[new_value.X / __BlockSize+1].Value = UNKNOWN_VALUE;

                    break;
                case CursorDirection.Backward:

                    break;
                case CursorDirection.None:

                    break;
            }
            // A rescale has already recomputed every column and guide and invalidated the whole
            // control, so the single-column work below would repeat it.
            if (CheckScale())
            {
                return;
            }
            // The column redrawn is the one whose slot range, as GetRoundData splits the columns,
            // holds the sample; X * Width / MaxX can fall one column short of it.
            while ((int)((x + 1) * __CurrentHScale) / __BlockSize <= new_value.X / __BlockSize)
                x++;

            // Vertex X is absolute, offset by the drawing area's left edge.
            __GraphVertexLeft[x].X = x + __DrawingRect.X;
            __GraphVertexRight[x].X = x + __DrawingRect.X;
            long MinY, MaxY;
            // The column spans X from x * HScale to (x + 1) * HScale. GetRoundData returns the two
            // levels to draw, or a negative marker.
            GetRoundData((int)(x * __CurrentHScale), (int)((x + 1) * __CurrentHScale), out MinY, out MaxY);
            bool s1 = false;
            // s1 means the column reduced to a single level, so if the left vertex is snapped, the
            // right vertex follows it.
            if (MinY == MaxY)
                s1 = true;
            // Negative results are the markers themselves, stored as Y so OnPaint can recognise
            // them.
            if (MinY < 0)
            {
                __GraphVertexLeft[x].Y = MinY;
                __GraphVertexRight[x].Y = MinY;
            }
            else
            {
                // Value to pixel: the bottom of the area minus value * VScale, less 1 so that zero
                // falls on the last row inside the area. For example, Y 15, Height 200, VScale
                // 0.001 and value 100,000 give 15 + 200 - 100 - 1 = 114.
                __GraphVertexLeft[x].Y = __DrawingRect.Y + __DrawingRect.Height -
                                        (MinY * __CurrentVScale) - 1;
                // One-pixel steps are flattened. The left vertex takes the previous column's right
                // Y when four things hold: it is exactly one pixel from that right Y, it lies
                // within a pixel of the last unsnapped level, that level is at most three columns
                // back, and this is not column 0. Small jitter therefore draws as a flat line.
                if ((x > 0) &&
                    (Math.Abs((int)__GraphVertexLeft[x].Y - (int)__GraphVertexRight[x - 1].Y) == 1) &&
                    ((Math.Abs(__GraphVertexLeft[x].Y - __LastNotCorrectedValue) < 1)) &&
                    (__LastNotCorrectedX >= x - 3))
                {
                    __GraphVertexLeft[x].Y = __GraphVertexRight[x - 1].Y;
                    if (s1)
                    {
                        __GraphVertexRight[x].Y = __GraphVertexLeft[x].Y;
                    }
                    else
                    {
                        __GraphVertexRight[x].Y =
                            __DrawingRect.Y + __DrawingRect.Height - (MaxY * __CurrentVScale) - 1;
                        // Only an unsnapped right vertex becomes the new reference level for
                        // snapping.
                        __LastNotCorrectedX = x;
                        __LastNotCorrectedValue = __GraphVertexRight[x].Y;
                    }
                }
                else
                {
                    __GraphVertexRight[x].Y = __DrawingRect.Y + __DrawingRect.Height -
                                            (MaxY * __CurrentVScale) - 1;
                    __LastNotCorrectedX = x;
                    __LastNotCorrectedValue = __GraphVertexRight[x].Y;
                }
            }

            // Forward blanks the next column so the line ends at the cursor. Backward blanks the
            // previous column, except that column 0 is never blanked.
            switch (cursorDirection)
            {
                case CursorDirection.Forward:
                    __GraphVertexLeft[x + 1].Y = UNKNOWN_VALUE;
                    __GraphVertexRight[x + 1].Y = UNKNOWN_VALUE;
                    break;
                case CursorDirection.Backward:
                    if (x - 1 > 0)
                    {
                        __GraphVertexLeft[x - 1].Y = UNKNOWN_VALUE;
                        __GraphVertexRight[x - 1].Y = UNKNOWN_VALUE;
                    }
                    break;
            }

            // Pixel x of the latest sample, where OnPaint draws the cursor line when
            // ShowCurrentPosition is on.
            currentPointerX = (int)(x + __DrawingRect.X);
            // Only the columns whose segments changed are repainted. Forward covers x - 1 and x,
            // because the segment from x - 1 runs into x; Backward covers x and x + 1; None covers
            // x - 1 through x + 1.
            switch (cursorDirection)
            {
                case CursorDirection.Forward:
                    Invalidate(new Rectangle((int)x - 1 + __DrawingRect.X, __DrawingRect.Y, 2, __DrawingRect.Height));
                    break;
                case CursorDirection.Backward:
                    Invalidate(new Rectangle((int)x + __DrawingRect.X, __DrawingRect.Y, 2, __DrawingRect.Height));
                    break;
                case CursorDirection.None:
                    Invalidate(new Rectangle((int)x - 1 + __DrawingRect.X, __DrawingRect.Y, 3, __DrawingRect.Height));
                    break;
            }

        }
        #endregion



        #region Private Methods
        // get rounded value by range of base points (from x1 to x2)
        private void GetRoundData(long x1, long x2, out long ny1, out long ny2)
        {
            // Reduces the slots from x1 / BlockSize up to, but not including, x2 / BlockSize to
            // two levels, ny1 and ny2. An UNKNOWN slot anywhere makes both UNKNOWN, and SKIPPED
            // slots are passed over. If the range holds no slot, maximum mode returns the slot at
            // x1 / BlockSize and average mode returns UNKNOWN.
            long mid_sum = 0;   // sum of data elements
            long mid_size = 0;  // number of data elements

            // pool[k, 0] is the running sum and pool[k, 2] the count of the k-th cluster of nearby
            // values, for up to three clusters.
            long[,] pool = new long[3, 3];

            long gap_index = 0;
            pool[gap_index, 0] = 0;
            pool[gap_index, 1] = 0;

            // A value within 1% of MaxY of a cluster's average joins that cluster; MaxY 10,000
            // gives a gap of 100. When MaxY is below 100 the gap is 0, so no value ever joins an
            // existing cluster.
            long gap_len = (long)(__MaxY * 0.01);   // min gap = 1% 

            bool overgap = false;

            // Maximum mode: ny1 rises to the highest value in the range and ny2 falls to any
            // smaller one. Both start from the first slot, which may itself be a marker.
            if (showMaximums)
            {
                ny1 = __GraphData[x1 / __BlockSize].Value;
                ny2 = __GraphData[x1 / __BlockSize].Value;

                for (long x = x1 / __BlockSize; x < x2 / __BlockSize; x++)
                {
                    if (__GraphData[x].Value == UNKNOWN_VALUE)
                    {
                        ny1 = ny2 = UNKNOWN_VALUE;
                        return;
                    }
                    if (__GraphData[x].Value == SKIPPED_VALUE)
                        continue;

                        // A negative ny1 is a marker seed, so the first real value replaces it.
                        if ((__GraphData[x].Value > ny1) ||
                            (ny1 < 0))
                            ny1 = __GraphData[x].Value;
                        if (__GraphData[x].Value < ny2)
                            ny2 = __GraphData[x].Value;
                    
                }
                // ny2 can stay at a negative seed when the first slot was skipped; in that case it
                // takes ny1. When both are negative, both end with ny2's value.
                if ((ny1 > 0) && (ny2 < 0))
                {
                    ny2 = ny1;
                }
                if ((ny2 < 0) && (ny1 < 0))
                {
                    ny1 = ny2;
                }
                return;
            }

            // Average mode groups values into clusters in slot order. Traced with a gap of 100:
            // 5000 starts cluster 0; 5050 is 50 from the average and joins it (sum 10,050, count
            // 2, average 5025); 3000 is far off and not above that sum, so it starts cluster 1.
            // The column then draws 5025 on the left and 3000 on the right.
            for (long x = x1 / __BlockSize; x < x2 / __BlockSize; x++)
            {
                if (__GraphData[x].Value == UNKNOWN_VALUE)
                {
                    ny1 = ny2 = UNKNOWN_VALUE;
                    return;
                }
                if (__GraphData[x].Value == SKIPPED_VALUE)
                    continue;

                    if (pool[gap_index, 2] == 0)
                    {
                        pool[gap_index, 0] = __GraphData[x].Value;
                        pool[gap_index, 2] = 1;
                    }
                    else
                    {
                        if (Math.Abs(__GraphData[x].Value -
                            (pool[gap_index, 0] / pool[gap_index, 2])) < gap_len)
                        {
                            pool[gap_index, 0] += __GraphData[x].Value;
                            pool[gap_index, 2]++;
                        }
                        else
                        {
                            // A distant value greater than the current cluster's running sum, or
                            // the need for a fourth cluster, ends clustering and sets overgap.
                            if (__GraphData[x].Value > pool[gap_index, 0])
                            {
                                overgap = true;
                                break;
                            }
                            else
                            {
                                gap_index++;
                                if (gap_index >= 3)
                                {
                                    overgap = true;
                                    break;
                                }
                                else
                                {
                                    pool[gap_index, 0] = __GraphData[x].Value;
                                    pool[gap_index, 2] = 1;
                                }
                            }
                        }
                    }
            }
            // A single cluster draws as its average; a range with no sample at all gives UNKNOWN.
            if (gap_index == 0)// there's only 1 gap maybe even without values
            {
                if (pool[0, 2] == 0)
                {
                    ny1 = ny2 = UNKNOWN_VALUE;
                    return;
                }
                else
                {
                    ny1 = ny2 = pool[0, 0] / pool[0, 2];
                }
            }
            else
            {
                // With two or three clusters, the first cluster's average becomes the left level
                // and the last cluster's average the right; a middle cluster is not drawn.
                if ((!overgap) && (gap_index < 3))// let's draw 2 lines
                {
                    ny1 = pool[0, 0] / pool[0, 2];
                    ny2 = pool[gap_index, 0] / pool[gap_index, 2];
                }
                else
                {
                    // On overgap, the column falls back to the plain mean of all sampled slots,
                    // drawn as a single level.
                    for (long x = x1 / __BlockSize; x < x2 / __BlockSize; x++)
                    {
                        if (__GraphData[x].Value == UNKNOWN_VALUE)
                        {
                            ny1 = ny2 = UNKNOWN_VALUE;
                            return;
                        }
                        if (__GraphData[x].Value == SKIPPED_VALUE)
                            continue;

                            mid_sum += __GraphData[x].Value;
                            mid_size++;
                        
                    }
                    if (mid_size == 0)
                    {
                        ny1 = ny2 = UNKNOWN_VALUE;
                        return;
                    }
                    ny1 = ny2 = mid_sum / mid_size;
                }
            }
        }

        // return current value scale relative to window height
        private float GetCurrentVScale()
        {
            // Without an X range there is no scale, and 0 is returned.
            if (__MaxX == 0)
            {
                return 0;
            }

            // Scans the slots covering 0 up to MaxX; markers are negative, so they never raise the
            // maximum.
            long max_value = __GraphData[0].Value;
            for (int i = 1; (i < __MaxX / __BlockSize); i++)
            {
                if (__GraphData[i].Value > max_value)
                    max_value = __GraphData[i].Value;
            }
            // With no positive sample, MaxY becomes 0, which ReCalcGuides and the caption code
            // treat as an empty range.
            if (max_value <= 0)
            {
                __MaxY = 0;
                return 0;
            }

            // Adds 10% headroom above the peak unless MinMaxY asks for more. For example, a peak
            // of 50,000,000 becomes 55,000,000 with divisor 1,000,000 and "MB/s", and Height 200
            // gives about 3.6e-6 pixels per unit.
            max_value = (long)(max_value * 1.1);
            if ((__MinMaxY != -1) && (__MinMaxY > max_value))
                max_value = __MinMaxY;

            if (!useCustomMeasure)
            {
                devider = RecalcMeasures(max_value);
            }
            else
            {
                devider = 1;
            }
            __MaxY = max_value;

                return (float)__DrawingRect.Height / (float)max_value;
        }
        /// <summary>
        /// Gives a possibility to set Maximum Absolute value of the graph regardless of its actual maximum peak for the moment
        /// </summary>
        public long MinMaxY
        {
            get
            {
                return __MinMaxY;
            }
            // The new value takes effect at the next CheckScale, from AddValue or a resize; the
            // setter itself redraws nothing.
            set
            {
                __MinMaxY = value ;
            }
        }

        /// <summary>
        /// Gives us a possibility to set the way the value under graph should be measured
        /// </summary>
        public string CustomMeasure
        {
            set
            {
                // Fixes the unit text and keeps the divisor at 1, so Y captions show raw values;
                // nothing in this class clears useCustomMeasure once it is set.
                measure = value;
                useCustomMeasure = true;
            }
        }

        /// <summary>
        /// Returns devider and sets measure based on data provided
        /// </summary>
        /// <param name="MaxValue"></param>
        /// <returns></returns>
        private int RecalcMeasures(long MaxValue)
        {
            // The thresholds are strict: exactly 1,000,000 still counts as KB/s with divisor 1000,
            // and exactly 1000 as B/s.
            int d;
            if (MaxValue > (long)1000000)
            {
                d = 1000000;
                measure = "MB/s";
            }
            else if (MaxValue > (long)1000)
            {
                d = 1000;
                measure = "KB/s";
            }
            else
            {
                d = 1;
                measure = "B/s";
            }
            return d;
        }
        /// <summary>
        /// HScale is X units per pixel column; MaxX 1,000,000 over Width 400 gives 2500. A change
        /// in either scale, including a new peak that raises MaxY, runs a full ReScaleGraph and
        /// returns true so the caller skips its own partial update. GetCurrentVScale updates MaxY
        /// and the divisor even when false is returned.
        /// </summary>
        private bool CheckScale()
        {
            float __HScale = (float)__MaxX / (float)__DrawingRect.Width;
            float __VScale = GetCurrentVScale();
            if ((__HScale != __CurrentHScale) || (__VScale != __CurrentVScale))
            { // rescale graph
                __CurrentVScale = __VScale;
                __CurrentHScale = __HScale;
                ReScaleGraph();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Recomputes every column with the same reduction and one-pixel snapping as AddValue, then
        /// rebuilds the guides and repaints the whole control. Columns are filled left to right
        /// because each column's snapping reads the previous column's right vertex.
        /// </summary>
        private void ReScaleGraph()
        {
            long MinY, MaxY;

            int olx = 0;
            float ol = 0;
            for (int x = 0; x < __DrawingRect.Width; x++)
            {
                __GraphVertexLeft[x].X = x + __DrawingRect.X;
                __GraphVertexRight[x].X = x + __DrawingRect.X;
                GetRoundData((int)(x * __CurrentHScale), (int)((x + 1) * __CurrentHScale), out MinY, out MaxY);
                if (MinY < 0)
                {
                    __GraphVertexLeft[x].Y = MinY;
                    __GraphVertexRight[x].Y = MinY;
                }
                else
                {
                    bool s1 = false;
                    if (MinY == MaxY)
                        s1 = true;

                    __GraphVertexLeft[x].Y = __DrawingRect.Y + __DrawingRect.Height -
                                            (MinY * __CurrentVScale) - 1;

                    if ((x > 0) &&
                        (Math.Abs((int)__GraphVertexLeft[x].Y - (int)__GraphVertexRight[x - 1].Y) == 1) &&
                        ((Math.Abs(__GraphVertexLeft[x].Y - ol) < 1)) &&
                        (olx >= x - 3))
                    {
                        __GraphVertexLeft[x].Y = __GraphVertexRight[x - 1].Y;
                        if (s1)
                        {
                            __GraphVertexRight[x].Y = __GraphVertexLeft[x].Y;
                        }
                        else
                        {
                            __GraphVertexRight[x].Y =
                                __DrawingRect.Y + __DrawingRect.Height - (MaxY * __CurrentVScale) - 1;
                            olx = x;
                            ol = __GraphVertexRight[x].Y;
                        }
                    }
                    else
                    {
                        __GraphVertexRight[x].Y = __DrawingRect.Y + __DrawingRect.Height -
                                                (MaxY * __CurrentVScale) - 1;

                        olx = x;
                        ol = __GraphVertexRight[x].Y;
                    }
                }
            }
            // OnPaint reads the columns up to Width + 1, which hold no data.
            for (int x = __DrawingRect.Width; x <= __DrawingRect.Width + 1; x++)
                __GraphVertexLeft[x].Y = __GraphVertexRight[x].Y = UNKNOWN_VALUE;
            ReCalcGuides();
            Invalidate();
        }
        /// <summary>
        /// Vertical guides always split the width into 5 steps; Width 500 at X 42 gives 42, 142,
        /// ..., 542.
        /// </summary>
        private void ReCalcGuides()
        {
            VGuidesCount = MAX_VERTICAL_GUIDES;
            for (int i = 0; i <= VGuidesCount; i++)
            {
                VGuides[i] = (i * __DrawingRect.Width / VGuidesCount) + __DrawingRect.X;
            }

            // With no vertical range, 10 evenly spaced rows are laid out.
            if (__MaxY == 0)
            {
                // Guides for Y axis
                HGuidesCount = MAX_HORIZONTAL_GUIDES;
                for (int i = 0; i <= HGuidesCount; i++)
                {
                    HGuides[i] = ((__DrawingRect.Y + __DrawingRect.Height) -
                        (i * __DrawingRect.Height / HGuidesCount));
                }
            }
            else
            {
                // Picks a step from the leading power of ten, widens it until at most 10 steps
                // fit, then halves it while fewer than 5 guides result. MaxY 55,000,000 gives a
                // step of 10,000,000 and 6 guides. MaxY 11 gives a step of 10 and 2 guides;
                // halving gives a step of 5 with 3 guides, then a step of 2 with 6 guides: 0, 2,
                // ..., 10.
                long pos = __MaxY;
                long tens = 1;
                while (pos > 10)
                {
                    pos /= 10;
                    tens *= 10;
                }
                long dVCaption = tens;
                while ((__MaxY / dVCaption) > 10)
                {
                    dVCaption += tens;
                }
                HGuidesCount = (int)(__MaxY / dVCaption) + 1;
                while ((HGuidesCount < MAX_VERTICAL_GUIDES) && (dVCaption > 1))
                {

                    dVCaption /= 2;
                    HGuidesCount = (int)(__MaxY / dVCaption) + 1;
                }


                for (int i = 0; i < HGuidesCount; i++)
                {
                    int ind;

                    // Row offset from the bottom in pixels, scaled by Height / MaxY like the data,
                    // so guide rows line up with values.
                    ind = (int)((float)(i * dVCaption * __DrawingRect.Height) / (float)__MaxY);

                    HGuides[i] = __DrawingRect.Y + __DrawingRect.Height - ind;
                    HGuideCaptions[i] = i * dVCaption;
                }
            }
            return;
        }

        public string HorizontalMeasure
        {
            get
            {
                return horizontalMeasure;
            }
            set
            {
                horizontalMeasure = value;
            }
        }
        #endregion
        #region Overrides
        /// <summary>
        /// The normal view reserves margins, counted in characters, for the captions. With a 6 by
        /// 13 pixel digit on a 400 by 200 control, the area starts at x 42, y 13 and is 316 wide
        /// and 168 high. Width and height are held to at least 10 pixels.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (!this.minimalView)
            {
                __DrawingRect.X = (int)(FontChrWidth * LEFT_MARGIN);
                __DrawingRect.Y = (int)(FontChrHeight * TOP_MARGIN);
                __DrawingRect.Width = this.Width - __DrawingRect.X - (int)(FontChrWidth * RIGHT_MARGIN);
                __DrawingRect.Height = this.Height - __DrawingRect.Y - (int)(FontChrHeight * BOTTOM_MARGIN);
                if (__DrawingRect.Height < MAX_HORIZONTAL_GUIDES)
                {
                    __DrawingRect.Height = MAX_HORIZONTAL_GUIDES;
                }
                if (__DrawingRect.Width < MAX_HORIZONTAL_GUIDES)
                {
                    __DrawingRect.Width = MAX_HORIZONTAL_GUIDES;
                }

                // The border sits one pixel outside the area; DrawRectangle spans Width + 1
                // pixels, so the border encloses the area.
                __GraphBorder.X = __DrawingRect.X - 1;
                __GraphBorder.Y = __DrawingRect.Y - 1;
                __GraphBorder.Width = __DrawingRect.Width + 1;
                __GraphBorder.Height = __DrawingRect.Height + 1;
            }
            else
            {
                // Minimal view drops the margins and the captions, leaving a one-pixel inset.
                __DrawingRect.X = 1;
                __DrawingRect.Y = 1;
                __DrawingRect.Width = this.Width - 1;
                __DrawingRect.Height = this.Height - 1;

                if (__DrawingRect.Height < 0)
                {
                    __DrawingRect.Height = 0;
                }
                if (__DrawingRect.Width < 0)
                {
                    __DrawingRect.Width = 0;
                }

                __GraphBorder.X = __DrawingRect.X - 1;
                __GraphBorder.Y = __DrawingRect.Y - 1;
                __GraphBorder.Width = __DrawingRect.Width + 1;
                __GraphBorder.Height = __DrawingRect.Height + 1;
            }

            // A resize changes HScale and usually VScale, so CheckScale rebuilds. If neither scale
            // changed, the guides still need new pixel positions.
            if (!CheckScale()) ReCalcGuides();

            Invalidate();
        }

        /// <summary>
        /// Left empty so that OnPaint alone paints the background, and only within the clip.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // do not paint background
        }
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Everything is drawn within the clip rectangle, which AddValue keeps only a few
            // pixels wide. Guide 0 on each axis lies on the border, so both guide loops start at
            // 1.
            pe.Graphics.FillRectangle(__ColorScheme.ColorBackground, pe.ClipRectangle);

            for (int i = 1; i <= VGuidesCount; i++)
            {
                if (pe.ClipRectangle.X <= VGuides[i] && (pe.ClipRectangle.X + pe.ClipRectangle.Width) > VGuides[i])
                {
                    pe.Graphics.DrawLine(__ColorScheme.VGuidePen, VGuides[i], __DrawingRect.Y,
                            VGuides[i], __DrawingRect.Y + __DrawingRect.Height);
                }
            }
            {
                int HGuideX1 = Math.Max(pe.ClipRectangle.X, __DrawingRect.X);
                int HGuideX2 = Math.Min(pe.ClipRectangle.X + pe.ClipRectangle.Width, __DrawingRect.X + __DrawingRect.Width);

                // Horizontal guides are drawn only where the clip overlaps the drawing area.
                for (int i = 1; i < HGuidesCount; i++)
                {
                    pe.Graphics.DrawLine(__ColorScheme.HGuidePen, HGuideX1, HGuides[i], HGuideX2, HGuides[i]);
                }

                PointF plOld, prOld, plCurr, prCurr, plNext;// Point last Left/Right, previous ..., etc
                if (showCurrentPosition)
                {
                    if (currentPointerX >= pe.ClipRectangle.X && currentPointerX < (pe.ClipRectangle.X + pe.ClipRectangle.Width))
                    {
                        pe.Graphics.DrawLine(__ColorScheme.DrawingLinePen, currentPointerX, __DrawingRect.Y,
                            currentPointerX, __DrawingRect.Y + __DrawingRect.Height);
                    }
                }

                // Starts one column left of the clip, because that column's segment to its right
                // neighbour crosses into the clip. Columns up to Width inclusive are read, and the
                // next column's left vertex up to Width + 1.
                for (int i = pe.ClipRectangle.X - 1 - __DrawingRect.X;
                    i < (pe.ClipRectangle.X + pe.ClipRectangle.Width) - __DrawingRect.X;
                    i++)
                {
                    if (i < 0)
                        continue;
                    if (i > __DrawingRect.Width)
                        break;

                    if (!showMaximums)
                    {
                        plCurr = __GraphVertexLeft[i];
                        prCurr = __GraphVertexRight[i];
                        plNext = __GraphVertexLeft[i + 1];

                        // Truncating to whole pixels lets a marker compare exactly equal to
                        // UNKNOWN_VALUE and puts each segment on a pixel row.
                        plCurr.Y = (float)(int)plCurr.Y;
                        prCurr.Y = (float)(int)prCurr.Y;
                        plNext.Y = (float)(int)plNext.Y;

                        // Let's draw only correct values
                        if (plCurr.Y != UNKNOWN_VALUE && plNext.Y != UNKNOWN_VALUE)
                        {
                            // Draws a vertical stroke inside the column when it has two levels,
                            // then a link from its right level to the next column's left. An
                            // unknown next column leaves out the link, which is how the line ends
                            // at the cursor.
                            if (plCurr.Y != prCurr.Y)
                            {
                                pe.Graphics.DrawLine(__ColorScheme.GraphPen, plCurr, prCurr);
                            }

                            pe.Graphics.DrawLine(__ColorScheme.GraphPen, prCurr, plNext);
                        }
                    }
                    else
                    {
                        // Maximum mode draws the column's range as a stroke from its left vertex
                        // to its right vertex, plus a link from the previous column's left vertex
                        // to this column's right vertex. Column 0 pairs with itself.
                        if (i > 0)
                        {
                            plOld = __GraphVertexLeft[i - 1];
                            prOld = __GraphVertexRight[i - 1];
                        }
                        else
                        {
                            plOld = __GraphVertexLeft[i];
                            prOld = __GraphVertexRight[i];
                        }
                        plCurr = __GraphVertexLeft[i];
                        prCurr = __GraphVertexRight[i];

                        plOld.Y = (float)(int)plOld.Y;
                        prOld.Y = (float)(int)prOld.Y;
                        plCurr.Y = (float)(int)plCurr.Y;
                        prCurr.Y = (float)(int)prCurr.Y;

                        // Both markers are excluded here, because maximum mode can yield SKIPPED
                        // for a column.
                        if ((plOld.Y != UNKNOWN_VALUE) && (plCurr.Y != UNKNOWN_VALUE) &&
                            (plOld.Y != SKIPPED_VALUE) && (plCurr.Y != SKIPPED_VALUE))
                        {
                            pe.Graphics.DrawLine(__ColorScheme.GraphPen, plCurr, prCurr);
                            pe.Graphics.DrawLine(__ColorScheme.GraphPen, plOld, prCurr);
                        }

                    }
                }
                // The border and captions lie outside the drawing area, so a clip entirely inside
                // it, such as one from AddValue, skips them.
                if (!__DrawingRect.Contains(pe.ClipRectangle))
                {
                    pe.Graphics.DrawRectangle(__ColorScheme.DrawingRectPen, __GraphBorder);
                    if (!minimalView)
                    {
                        DrawGuidesCaptions(pe.Graphics);
                    }
                }

            }
        }
        #endregion
        #region Captions
        /// <summary>
        /// X captions give the value at each vertical guide divided by VGuideCaptionDevider, with
        /// grouped digits; the last caption carries the unit. MaxX 1,000,000 with a divisor of 1000
        /// gives 0, 200, ..., 1,000. A caption is drawn only if its centred left edge clears the
        /// right edge of the last caption drawn.
        /// </summary>
        private void DrawGuidesCaptions(Graphics graphics)
        {
            int prev_x = 0;
            for (int i = 0; i <= VGuidesCount; i++)
            {
                // Only for horizontal axis
                long value = (long)((i * MaxX / VGuidesCount)/VGuideCaptionDevider);
                string str = value.ToString("N0");
                if (i == VGuidesCount)
                {
                    str += " " + horizontalMeasure;
                }
                SizeF str_size = graphics.MeasureString(str, this.Font);
                if (VGuides[i] - str_size.Width / 2 > prev_x)
                {
                    graphics.DrawString(str, Font, __ColorScheme.GuideCaptionBrush,
                        new PointF(VGuides[i] - str_size.Width / 2,
                                    __DrawingRect.Y + __DrawingRect.Height +
                                    str_size.Height / 3));
                    prev_x = (int)(VGuides[i] + str_size.Width / 2);
                }

                if (__MaxX == 0)
                    break;
            }

            // Y captions run bottom up; a caption is skipped when it would overlap the one drawn
            // below it. With MaxY 0, only the first is drawn.
            int prev_y = Height;
            for (int i = 0; i < HGuidesCount; i++)
            {
                // Only for vertical axis
                String str = OnFormatYString(HGuideCaptions[i]);
                SizeF str_size = graphics.MeasureString(str, this.Font);
                if (HGuides[i] + str_size.Height / 2 < prev_y)
                {
                    graphics.DrawString(str,
                    Font, __ColorScheme.GuideCaptionBrush, new PointF(
                        __DrawingRect.X - str_size.Width - this.FontChrWidth,
                        HGuides[i] - str_size.Height / 2));
                    prev_y = (int)(HGuides[i] - str_size.Height / 2);
                }

                if (__MaxY == 0)
                    break;
            }
            // The unit text sits at the top left, centred vertically on the top edge of the area.
            SizeF measure_size = graphics.MeasureString(measure, Font);
            graphics.DrawString(measure, Font, __ColorScheme.MeasureBrush,
                new PointF(FontChrWidth / 2, __DrawingRect.Y - measure_size.Height / 2));
        }
        /// <summary>
        /// Shows whole units, but switches to one decimal when the integer part is 0 and the value
        /// is at least 0.1 units, or when there are more guides than whole units in MaxY. With
        /// divisor 1,000,000, MaxY 55,000,000 and 6 guides, 20,000,000 gives "20" and 500,000 gives
        /// "0.5".
        /// </summary>
        private string OnFormatYString(long value)
        {
            int d = this.devider;
            String str = ((int)(value / devider)).ToString();
            float new_value = (float)value / (float)devider;
            if (((int)(value / d) == 0)
                && (new_value >= 0.1)
                || (HGuidesCount > (__MaxY / d)))
            {
                return new_value.ToString("0.0");
            }
            else
            {
                return str;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Every slot index divides by this, so it must be nonzero before AddValue; changing it
        /// later makes the stored slots read under the new width.
        /// </summary>
        public int BlockSize
		{
			get { return __BlockSize; }
            set { __BlockSize = value; }
		}

		/// <summary>
		/// Setting MaxX does not rescale; the next AddValue or resize picks it up through
		/// CheckScale.
		/// </summary>
		public long MaxX
		{
            get { return __MaxX; }
			set { __MaxX = value; }
		}

		public bool ShowCurrentPosition
		{
			get { return showCurrentPosition; }
			set
			{
                // Resetting the pointer to -1 keeps the cursor line hidden until the next AddValue
                // places it.
                currentPointerX = -1;
                showCurrentPosition = value;
                Invalidate();
			}
		}
        
		public bool ShowMaximums
		{
			get { return showMaximums; }
			set
			{
                // All columns are rebuilt because the two modes reduce slots differently.
                showMaximums = value;
                ReScaleGraph();
				Invalidate();
			}
		}
        private bool minimalView = false;
        public bool MinimalView
        {
            get
            {
                return minimalView;
            }
            set
            {
                // Lays out the area again through OnSizeChanged, then rebuilds and repaints every
                // column.
                minimalView = value;
                OnSizeChanged(new EventArgs());
                ReScaleGraph();
                Invalidate();
            }
        }

        #endregion

        public ISpeedGraphColorScheme ColorScheme
        {
            get { return this.__ColorScheme; }
            // The new scheme shows at the next paint; the setter does not invalidate.
            set { this.__ColorScheme = value; }
        }
    }

}
