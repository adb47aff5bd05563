// STAND-IN for the chart library Microsoft.Research.DynamicDataDisplay, which no package registry
// serves. It is a renderer, so it is not rebuilt: this plain WPF stand-in draws nothing. It holds the
// members that DynamicChart and AxisRestriction call: the plotter keeps its XAML content and the
// graphs added to it as Children, its viewport keeps its restrictions, and a data source really keeps
// its points.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>
    /// A chart: its children are the graphs, titles and helpers on it, starting with a legend,
    /// keyboard navigation and a context menu.
    /// </summary>
    [ContentProperty("Children")]
    public class ChartPlotter : Control
    {
        public ChartPlotter()
        {
            KeyboardNavigation = new KeyboardNavigation(this);
            DefaultContextMenu = new DefaultContextMenu(this);
            Children.Add(Legend);
            Children.Add(KeyboardNavigation);
            Children.Add(DefaultContextMenu);
        }

        public List<object> Children { get; } = new List<object>();

        public Grid CentralGrid { get; } = new Grid();

        public Viewport2D Viewport { get; } = new Viewport2D();

        public ContentControl Legend { get; } = new ContentControl();

        public KeyboardNavigation KeyboardNavigation { get; }

        public DefaultContextMenu DefaultContextMenu { get; }

        // Nothing is drawn, so there is no view to fit.
        public void FitToView() { }

        public LineGraph AddLineGraph(ObservableDataSource<Point> pointSource, Color lineColor, double lineThickness) => AddLineGraph();

        public LineGraph AddLineGraph(ObservableDataSource<Point> pointSource, Pen linePen, CirclePointMarker marker, string description) => AddLineGraph();

        LineGraph AddLineGraph()
        {
            var graph = new LineGraph();
            Children.Add(graph);
            return graph;
        }
    }

    public class LineGraph { }

    public class HorizontalAxisTitle : ContentControl { }

    public class VerticalAxisTitle : ContentControl { }

    /// <summary>
    /// The visible part of a chart; every restriction in it corrects a proposed visible rect.
    /// </summary>
    public class Viewport2D
    {
        public List<ViewportRestrictionBase> Restrictions { get; } = new List<ViewportRestrictionBase>();
    }
}

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    public abstract class ViewportRestrictionBase
    {
        public abstract Rect Apply(Rect previousDataRect, Rect proposedDataRect, Viewport2D viewport);
    }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public class ObservableDataSource<T>
    {
        public ObservableCollection<T> Collection { get; } = new ObservableCollection<T>();

        public void AppendMany(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Collection.Add(item);
            }
        }

        // Nothing draws, so there is no mapping to apply and no redraw to hold back.
        public void SetXYMapping(Func<T, Point> mapping) { }

        public void SuspendUpdate() { }

        public void ResumeUpdate() { }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.PointMarkers
{
    public class CirclePointMarker
    {
        public double Size { get; set; }

        public Brush Fill { get; set; }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Navigation
{
    public class KeyboardNavigation
    {
        readonly ChartPlotter _plotter;

        internal KeyboardNavigation(ChartPlotter plotter) { _plotter = plotter; }

        public void Remove() { _plotter.Children.Remove(this); }
    }

    public class DefaultContextMenu
    {
        readonly ChartPlotter _plotter;

        internal DefaultContextMenu(ChartPlotter plotter) { _plotter = plotter; }

        public void Remove() { _plotter.Children.Remove(this); }
    }
}
