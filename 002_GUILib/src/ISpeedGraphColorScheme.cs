/*
 * Supplies the brushes and pens a SpeedGraph paints with. Every member is read-only, so a single
 * scheme object fixes the graph's colours and line styles.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GUILib
{
    /// <summary>
    /// Brushes and pens a SpeedGraph paints with.
    /// </summary>
    public interface ISpeedGraphColorScheme
    {
        Brush ColorBackground { get; }
        HatchBrush hgb { get; }
        HatchBrush vgb { get; }
        Pen VGuidePen { get; }
        Pen HGuidePen { get; }
        Pen GraphPen { get; }
        Pen DrawingRectPen { get; }
        Pen DrawingLinePen { get; }
        Brush GuideCaptionBrush { get; }
        Brush MeasureBrush { get; }
    }
}
