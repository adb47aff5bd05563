/*
 * Wraps a DynamicDataDisplay plotter that shows one of four chart modes over two point sources
 * that persist for the control's lifetime. Callers pick a mode with InitQam, InitMer, InitTransfer
 * or InitIr. Each of these detaches the previous line graphs, binds new ones to the same sources,
 * sets or clears the Y-axis restriction and axis titles, and removes the legend. DataUpdate then
 * replaces the points of either source, marshalling every step onto the UI thread. Points loaded
 * in one mode therefore stay on screen after a mode switch until the next update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace T2Xpert
{
    /// <summary>
    /// Dynamic Chart
    /// </summary>
    public partial class DynamicChart
    {
        #region Private member variables

        /// <summary>
        /// Graph bound to the first source; every Init method detaches it and creates a new one.
        /// </summary>
        private LineGraph _lineGraph;
        /// <summary>
        /// Graph bound to the second source, created only by InitTransfer and InitIr; InitQam and
        /// InitMer remove it without adding a new one, so those modes show a single series.
        /// </summary>
        private LineGraph _lineGraph2;
        ObservableDataSource<Point> _pointDataSource1;
        ObservableDataSource<Point> _pointDataSource2;
        /// <summary>
        /// One shared title instance, so the Init methods can add or remove it as the mode needs;
        /// only the Transfer and Ir modes show it.
        /// </summary>
        private HorizontalAxisTitle _horAxisTitle;
        
        #endregion Private member variables

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DynamicChart"/> class.
        /// </summary>
        public DynamicChart()
        {
            InitializeComponent();

            // Chart background color custom
            _plotter.CentralGrid.Background = Application.Current.Resources["brushGraph"] as Brush;

            // Strips the plotter's built-in keyboard navigation and default context menu.
            _plotter.KeyboardNavigation.Remove();
            _plotter.DefaultContextMenu.Remove();

            _pointDataSource1 = new ObservableDataSource<Point>();
            // Identity mapping: each Point's X and Y are plotted as they are.
            _pointDataSource1.SetXYMapping(p => p);

            _pointDataSource2 = new ObservableDataSource<Point>();
            _pointDataSource2.SetXYMapping(p => p);
            
            _horAxisTitle = new HorizontalAxisTitle();
            _horAxisTitle.FontSize = 10;

            // Double-click refits the view; while an AxisRestriction is active, its Apply still
            // pins the Y range, so only the X range follows the data.
            _plotter.MouseDoubleClick += PlotterMouseDoubleClick;
        }

        #endregion Constructor

        #region Internal functions

        /// <summary>
        /// Initialize Chart
        /// </summary>
        public void InitQam()
        {
            // Null only before the first Init call; after that the old graphs must be detached so
            // a source is not drawn by two graphs at once.
            if (_lineGraph != null)
            {
                _plotter.Children.Remove(_lineGraph);
                _plotter.Children.Remove(_lineGraph2);
            }
            // The first source is drawn as dark blue circle markers of size 2.
            _lineGraph = _plotter.AddLineGraph(_pointDataSource1, null, new CirclePointMarker { Size = 2.0, Fill = Brushes.DarkBlue }, null);
            // The constellation has no fixed range, so a range left by another chart is dropped.
            _plotter.Viewport.Restrictions.Clear();
            if (_plotter.Legend != null)
            {
                _plotter.Children.Remove(_plotter.Legend);
            }
            
            if (_plotter.Children.Contains(_horAxisTitle))
            {
                _plotter.Children.Remove(_horAxisTitle);
            }

            _verAxisTitle.Content = "";
        }

        public void InitMer()
        {
            _plotter.FitToView();
            if (_lineGraph != null)
            {
                _plotter.Children.Remove(_lineGraph);
                _plotter.Children.Remove(_lineGraph2);
            }

            // The first source is drawn as a single dark blue line of thickness 1.
            _lineGraph = _plotter.AddLineGraph(_pointDataSource1, Color.FromRgb(25, 25, 112), 1);

            AxisRestriction axisRestriction = new AxisRestriction();

            // Apply sets Y to -5 and Height to 45 - (-5) = 50, so the Y axis spans -5 to 45
            // whatever the zoom or fit.
            axisRestriction.StartPointYAxis = -5;
            axisRestriction.EndPointYAxis = 45;

            // Clearing first leaves this as the only restriction; without it, restrictions from
            // earlier Init calls would pile up.
            _plotter.Viewport.Restrictions.Clear();
            _plotter.Viewport.Restrictions.Add(axisRestriction);

            // remove an existing chart legend
            if (_plotter.Legend != null)
            {
                _plotter.Children.Remove(_plotter.Legend);
            }

            if (_plotter.Children.Contains(_horAxisTitle))
            {
                _plotter.Children.Remove(_horAxisTitle);
            }

            _verAxisTitle.Content = "[dB]";
        }
        public void InitTransfer()
        {
            _plotter.FitToView();
            if (_lineGraph != null)
            {
                _plotter.Children.Remove(_lineGraph);
                _plotter.Children.Remove(_lineGraph2);
            }

            _lineGraph = _plotter.AddLineGraph(_pointDataSource1, Color.FromRgb(25, 25, 112), 1);
            // The second source is drawn in red over the first.
            _lineGraph2 = _plotter.AddLineGraph(_pointDataSource2, Color.FromRgb(255, 0, 0), 1);

            AxisRestriction axisRestriction = new AxisRestriction();

            // Apply sets Y to -10.5 and Height to 0.5 - (-10.5) = 11, giving a -10.5 to 0.5 span.
            axisRestriction.StartPointYAxis = -10.5;
            axisRestriction.EndPointYAxis = 0.5;

            _plotter.Viewport.Restrictions.Clear();
            _plotter.Viewport.Restrictions.Add(axisRestriction);

            // remove an existing chart legend
            if (_plotter.Legend != null)
            {
                _plotter.Children.Remove(_plotter.Legend);
            }

            _horAxisTitle.Content = "[MHz]";
            // Guards against adding the shared title twice when this mode is chosen repeatedly.
            if (!_plotter.Children.Contains(_horAxisTitle))
            {
                _plotter.Children.Add(_horAxisTitle);
            }
            _verAxisTitle.Content = "[dB]";
        }
    
        public void InitIr()
        {
            if (_lineGraph != null)
            {
                _plotter.Children.Remove(_lineGraph);
                _plotter.Children.Remove(_lineGraph2);
            }
            _lineGraph = _plotter.AddLineGraph(_pointDataSource1, Color.FromRgb(25, 25, 112), 1);
            _lineGraph2 = _plotter.AddLineGraph(_pointDataSource2, Color.FromRgb(255, 0, 0), 1);

            AxisRestriction axisRestriction = new AxisRestriction();

            // Apply sets Y to -45 and Height to 5 - (-45) = 50.
            axisRestriction.StartPointYAxis = -45;
            axisRestriction.EndPointYAxis = 5;

            _plotter.Viewport.Restrictions.Clear();
            _plotter.Viewport.Restrictions.Add(axisRestriction);

            // Remove the legend
            if (_plotter.Legend != null)
            {
                _plotter.Children.Remove(_plotter.Legend);
            }

            _horAxisTitle.Content = "[us]";
            if (!_plotter.Children.Contains(_horAxisTitle))
            {
                _plotter.Children.Add(_horAxisTitle);
            }
            _verAxisTitle.Content = "[dB]";
        }


        /// <summary>
        /// Set the Points of the chart
        /// </summary>
        /// <param name="items1"></param>
        /// <param name="items2"></param>
        public void DataUpdate(List<Point> items1, List<Point> items2)
        {
            // Skips the work when the new list and the current points are both empty, since there
            // is nothing to clear or draw. An empty list with existing points still clears the
            // chart.
            if (items1.Count != 0 || _pointDataSource1.Collection.Count != 0)
            {
                // Each step is sent synchronously to the UI thread, so this may be called from a
                // worker thread. Suspending around the clear and append lets the chart refresh
                // once at ResumeUpdate rather than once per point.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource1.SuspendUpdate(); }));
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource1.Collection.Clear(); }));
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource1.AppendMany(items1); }));
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource1.ResumeUpdate(); }));
            }

            // A null second list leaves the second series' points as they are, which suits the
            // single-series modes.
            if (items2 != null)
            {
                if (items2.Count != 0 || _pointDataSource2.Collection.Count != 0)
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource2.SuspendUpdate(); }));
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource2.Collection.Clear(); })); 
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource2.AppendMany(items2); }));
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { _pointDataSource2.ResumeUpdate(); }));
                }
            }
        }
        #endregion Internal functions


        #region Callback handler
        void PlotterMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _plotter.FitToView();
        }
        #endregion Callback handler
    }
}
