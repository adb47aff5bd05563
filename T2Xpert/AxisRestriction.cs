using System.Windows;

namespace T2Xpert
{
    /// <summary>
    /// Pins the vertical range of a chart viewport to a fixed span, while the horizontal part of
    /// each proposed rect passes through, so zoom and pan still act on x.
    /// </summary>
    public class AxisRestriction : Microsoft.Research.DynamicDataDisplay.ViewportRestrictions.ViewportRestrictionBase
    {
        /// <summary>
        /// Apply restriction on y axis of the proposed data rect.
        /// </summary>
        /// <param name="previousDataRect">previous value of visible area rect.</param>
        /// <param name="proposedDataRect">proposed visible area rect.</param>
        /// <param name="viewport">Viewport the restriction is applied to.</param>
        /// <returns>The new visible area with corrected y axis.</returns>
        public override Rect Apply(Rect previousDataRect, Rect proposedDataRect, Microsoft.Research.DynamicDataDisplay.Viewport2D viewport)
        {
            proposedDataRect.Y = StartPointYAxis;
            // Needs EndPointYAxis >= StartPointYAxis, since a Rect rejects a negative height; for
            // example, -5 and 45 give height 50.
            proposedDataRect.Height = EndPointYAxis - StartPointYAxis;

            return proposedDataRect;
        }

        public double StartPointYAxis { get; set; }
        public double EndPointYAxis { get; set; }
    }
}
