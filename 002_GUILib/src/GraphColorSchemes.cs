/*
 * Supplies two fixed palettes, dark and light, for drawing a speed graph with System.Drawing
 * through the ISpeedGraphColorScheme properties. Each class holds its pens and brushes in static
 * fields, so all instances of a scheme hand out the same objects, and the properties only return
 * them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GUILib
{
    public class BlackColorScheme : ISpeedGraphColorScheme
    {
        /// <summary>
        /// Public and static, so assigning it changes the background reported by every
        /// BlackColorScheme instance.
        /// </summary>
        public static Brush __ColorBackground = Brushes.Black;
        /// <summary>
        /// The hatch brushes draw thin grey (63,63,63) lines over the scheme background; hgb uses
        /// vertical lines and vgb horizontal ones.
        /// </summary>
        private static HatchBrush __hgb = new HatchBrush(HatchStyle.LightVertical,
            Color.FromArgb(63, 63, 63), Color.Black);
        private static HatchBrush __vgb = new HatchBrush(HatchStyle.LightHorizontal,
            Color.FromArgb(63, 63, 63), Color.Black);

        /// <summary>
        /// The guide pens draw through the hatch brushes, so a guide line comes out as a grey
        /// pattern rather than a solid stroke; VGuidePen takes vgb and HGuidePen takes hgb.
        /// </summary>
        private static Pen __VGuidePen = new Pen(__vgb);
        private static Pen __HGuidePen = new Pen(__hgb);
        private static Pen __graphPen = new Pen(Brushes.Green);
        private static Pen __drawingRectPen = new Pen(Color.FromArgb(63, 63, 63));
        private static Pen __drawingLinePen = new Pen(Color.FromArgb(42, 42, 42));

        private static Brush __guideCaptionBrush = new SolidBrush(Color.FromArgb(128, 128, 128));
        private static Brush __measureBrush = Brushes.White;

        /// <summary>
        /// Returns the shared static object, so a caller that alters or disposes it affects every
        /// later drawing with this scheme.
        /// </summary>
        public Brush ColorBackground
        {
            get { return __ColorBackground; }
        }

        public HatchBrush hgb
        {
            get { return __hgb; }
        }

        public HatchBrush vgb
        {
            get { return __vgb; }
        }

        public Pen VGuidePen
        {
            get { return __VGuidePen; }
        }

        public Pen HGuidePen
        {
            get { return __HGuidePen; }
        }

        public Pen GraphPen
        {
            get { return __graphPen; }
        }

        public Pen DrawingRectPen
        {
            get { return __drawingRectPen; }
        }

        public Pen DrawingLinePen
        {
            get { return __drawingLinePen; }
        }

        public Brush GuideCaptionBrush
        {
            get { return __guideCaptionBrush; }
        }

        public Brush MeasureBrush
        {
            get { return __measureBrush; }
        }
    }


    /// <summary>
    /// Mirrors BlackColorScheme member for member, with a white background, a blue graph line,
    /// black measurement text and a lighter rectangle pen (128,128,128).
    /// </summary>
    public class WhiteColorScheme : ISpeedGraphColorScheme
    {
        public static Brush __ColorBackground = Brushes.White;
        /// <summary>
        /// The same grey hatch as the dark scheme, laid over white instead of black.
        /// </summary>
        private static HatchBrush __hgb = new HatchBrush(HatchStyle.LightVertical,
            Color.FromArgb(63, 63, 63), Color.White);
        private static HatchBrush __vgb = new HatchBrush(HatchStyle.LightHorizontal,
            Color.FromArgb(63, 63, 63), Color.White);

        private static Pen __VGuidePen = new Pen(__vgb);
        private static Pen __HGuidePen = new Pen(__hgb);
        private static Pen __graphPen = new Pen(Brushes.Blue);
        private static Pen __drawingRectPen = new Pen(Color.FromArgb(128, 128, 128));
        private static Pen __drawingLinePen = new Pen(Color.FromArgb(42, 42, 42));

        private static Brush __guideCaptionBrush = new SolidBrush(Color.FromArgb(128, 128, 128));
        private static Brush __measureBrush = Brushes.Black;

        public Brush ColorBackground
        {
            get { return __ColorBackground; }
        }

        public HatchBrush hgb
        {
            get { return __hgb; }
        }

        public HatchBrush vgb
        {
            get { return __vgb; }
        }

        public Pen VGuidePen
        {
            get { return __VGuidePen; }
        }

        public Pen HGuidePen
        {
            get { return __HGuidePen; }
        }

        public Pen GraphPen
        {
            get { return __graphPen; }
        }

        public Pen DrawingRectPen
        {
            get { return __drawingRectPen; }
        }

        public Pen DrawingLinePen
        {
            get { return __drawingLinePen; }
        }

        public Brush GuideCaptionBrush
        {
            get { return __guideCaptionBrush; }
        }

        public Brush MeasureBrush
        {
            get { return __measureBrush; }
        }
    }
}
