/*
 * Checks that AxisRestriction keeps the proposed horizontal position and width but swaps in its
 * fixed vertical range: -5 to 45 gives y -5 and height 45 - (-5) = 50.
 */
using System.Windows;
using Microsoft.Research.DynamicDataDisplay;
using Xunit;

namespace T2Xpert.Tests
{
    public class AxisRestrictionTests
    {
        [Fact]
        public void TheVerticalRangeIsPinnedWhileTheHorizontalPartPassesThrough()
        {
            var restriction = new AxisRestriction { StartPointYAxis = -5, EndPointYAxis = 45 };

            Rect visible = restriction.Apply(new Rect(0, 0, 1, 1), new Rect(10, 3, 20, 7), new Viewport2D());

            Assert.Equal(new Rect(10, -5, 20, 50), visible);
        }
    }
}
