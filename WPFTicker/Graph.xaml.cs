/*
 * Draws a scrolling two-hour chart of average and maximum sample values on a log scale, with time
 * gridlines and half-hour labels that slide left as samples arrive. Once loaded, the control lays
 * fixed horizontal scale lines and eight vertical time lines into the container and sets
 * provisional labels. Each change notification from the bound collection, except a removal,
 * rebuilds both point lists from the newest sample at the right edge backwards. It then steps the
 * time lines and labels using timing fields kept across calls. Those fields advance one sample
 * step per redraw, and a one-item collection counts as a fresh start that re-derives them from the
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WPFTicker
{
    /// <summary>
    /// Interaction logic for Graph.xaml
    /// </summary>
    public partial class Graph : UserControl
    {

        #region fields
        /// <summary>
        /// Bound collection; its change callback moves the CollectionChanged handler from the old
        /// collection to the new one. Setting it does not redraw by itself, so the first drawing
        /// waits for the collection's next notification.
        /// </summary>
        public static readonly DependencyProperty DataValuesProperty =
            DependencyProperty.Register
            (
            "DataValues",
            typeof(ThreadSafeObservableCollection<GraphDataItem>),
            typeof(Graph),
            new FrameworkPropertyMetadata(null, OnDataValuesChanged)
            );

        /// <summary>
        /// Point lists for the max and average polylines; the constructor gives each a fresh
        /// instance, and every redraw clears and refills those same instances before handing them
        /// to the polylines.
        /// </summary>
        public static readonly DependencyProperty DataItemXYPointsMaxProperty =
           DependencyProperty.Register
           (
           "DataItemXYPointsMax",
           typeof(PointCollection),
           typeof(Graph),
           new FrameworkPropertyMetadata(null)
           );

        public static readonly DependencyProperty DataItemXYPointsAvgProperty =
          DependencyProperty.Register
          (
          "DataItemXYPointsAvg",
          typeof(PointCollection),
          typeof(Graph),
          new FrameworkPropertyMetadata(null)
          );

        /// <summary>
        /// Marks a fresh start: it begins true, is set again whenever a redraw sees exactly one
        /// item, and is cleared at the end of that redraw once the offsets have been derived from
        /// the clock.
        /// </summary>
        private bool _isFirstSample = true;
        /// <summary>
        /// Counts sample steps since the time lines last moved one full spacing, cycling from 1 to
        /// tickToReset; the label offset below is how far the labels have slid left in pixels.
        /// </summary>
        private int _timePoint = 0;
        private double _timeLabelOffset = 0.0f;
        /// <summary>
        /// The half hour the labels are built from; a redraw inside a boundary window overwrites it
        /// with that boundary.
        /// </summary>
        private DateTime _initialTime;
        /// <summary>
        /// Vertical time lines created in GraphLoaded; until that has run the list is empty and
        /// redraws move no lines.
        /// </summary>
        private List<Line> _timeLines = new List<Line>();

        /// <summary>
        /// Time of the last label shift. A fresh start sets it to the half hour its labels were
        /// computed from, so the next boundary shifts them.
        /// </summary>
        private DateTime _lastLabelTimeUpdate;
        #endregion fields

        public Graph()
        {
            InitializeComponent();
            
            DataItemXYPointsMax = new PointCollection();   
            DataItemXYPointsAvg = new PointCollection();

            // Bindings that inherit this DataContext resolve against the control's own properties,
            // such as the point lists.
            this.DataContext = this;
            // The gridlines need the container's laid-out size, and ActualWidth and ActualHeight
            // are zero before layout, so they are built on Loaded.
            this.Loaded += GraphLoaded;
        }

        private void GraphLoaded(object sender, RoutedEventArgs e)
        {

            Line newLine;
            // Each gridline's y is H minus H·ln(v)/ln(50), so 1 sits on the bottom edge and 50 on
            // the top; for H = 100 the 10 line lands near y = 41.1, since ln10/ln50 ≈ 0.589.
            double[] scaleLimits = { 1.0f, 2.0f, 5.0f, 10.0f, 20.0f, 50.0f };
            for (int lineCount = 0; lineCount < scaleLimits.Length; lineCount++)
            {
                // ordering 1, 2, 5, 10, 20, 50
                newLine = new Line();
                newLine.X1 = 0;
                newLine.Y1 = container.ActualHeight - container.ActualHeight * ((Math.Log(scaleLimits[lineCount]) / Math.Log(50)));
                newLine.X2 = container.ActualWidth;
                newLine.Y2 = container.ActualHeight - container.ActualHeight * ((Math.Log(scaleLimits[lineCount]) / Math.Log(50)));
                // slight shift to bring into line with 0.
                if (lineCount == 5) {
                    // The 50 line would sit at y = 0 on the top edge.
                    newLine.Y1 += 2;
                    newLine.Y2 += 2;
                }
                newLine.Stroke = Brushes.LightGray;
                newLine.StrokeThickness = 1;
                container.Children.Add(newLine);
            }

            // The width covers 120 minutes, so the eight lines are a quarter hour apart, the first
            // on the right edge; they are kept in _timeLines so redraws can slide them.
            double timeLineWidth = container.ActualWidth / 8.0f; // emit 8 vertical time lines
            double currentTimeWidth = 0.0f;
            for (int lineCount = 0; lineCount < 8; lineCount++)
            {
                newLine = new Line();
                newLine.X1 = container.ActualWidth - (currentTimeWidth);
                newLine.Y1 = 0;
                newLine.X2 = container.ActualWidth - (currentTimeWidth);
                newLine.Y2 = container.ActualHeight;
                newLine.Stroke = Brushes.LightGray;
                newLine.StrokeThickness = 1;
                container.Children.Add(newLine);
                _timeLines.Add(newLine);
                currentTimeWidth += timeLineWidth;
            }

            // Provisional labels from the unrounded clock, half an hour apart; the first redraw of
            // a fresh start replaces them with times rounded down to the half hour.
            lblTimeSeries0.Content = DateTime.Now.AddMinutes(-120.0f).ToShortTimeString();
            lblTimeSeries1.Content = DateTime.Now.AddMinutes(-90.0f).ToShortTimeString();
            lblTimeSeries2.Content = DateTime.Now.AddMinutes(-60.0f).ToShortTimeString();
            lblTimeSeries3.Content = DateTime.Now.AddMinutes(-30.0f).ToShortTimeString();
            lblTimeSeries4.Content = DateTime.Now.ToShortTimeString();
            lblTimeSeries5.Content = DateTime.Now.AddMinutes(30.0f).ToShortTimeString();

            overallContainer.Visibility = Visibility.Visible;
        }

        public void ObtainPointsForValues()
        {
            {
                if (DataItemXYPointsMax != null)
                    DataItemXYPointsMax.Clear();

                if (DataItemXYPointsAvg != null)
                    DataItemXYPointsAvg.Clear();

                if (DataValues != null)
                {
                    // Each sample is one step of W/120 pixels, so the width holds 120 samples; the
                    // newest item, at the last index, goes on the right edge and older ones step
                    // left. With W = 240 the step is 2, so the tenth newest sample sits at x =
                    // 222.
                    double xSamplePos = container.ActualWidth / (120.0f); // 2 hours worth of sample time goes here
                    double mapXPos = container.ActualWidth;
                    for (int sampleCount = DataValues.Count - 1; sampleCount >= 0; sampleCount--)
                    {
                        double mapYposVal = 0.0f;
                        // Values of 1 and above use the gridlines' log scale; below 1 the point
                        // drops linearly under the bottom edge by up to 9 pixels, so 0 plots at H
                        // + 9 and 0.5 at H + 4.5.
                        if (DataValues[sampleCount].DataValue >= 1.0f)
                        {
                            mapYposVal = container.ActualHeight * ((Math.Log(DataValues[sampleCount].DataValue) / Math.Log(50)));
                        }
                        else
                        {
                            mapYposVal = -9 * (1.0f - DataValues[sampleCount].DataValue);
                        }

                        double mapYpos = (container.ActualHeight) - mapYposVal;

                        DataItemXYPointsAvg.Add(new Point(mapXPos, mapYpos));
                        mapXPos -= xSamplePos;
                    }

                    // A one-item collection is taken as a fresh start, so the labels and offsets
                    // below are rebuilt from the clock.
                    if(DataValues.Count == 1)
                        _isFirstSample = true;

                    mapXPos = container.ActualWidth;
                    // The max line repeats the same mapping using DataValueMax.
                    for (int sampleCount = DataValues.Count - 1; sampleCount >= 0; sampleCount--)
                    {
                        double mapYposVal = 0.0f;
                        if (DataValues[sampleCount].DataValueMax >= 1.0f)
                        {
                            mapYposVal = container.ActualHeight * ((Math.Log(DataValues[sampleCount].DataValueMax) / Math.Log(50))); 
                        }
                        else
                        {
                            mapYposVal = -9 * (1.0f - DataValues[sampleCount].DataValueMax);
                        }

                        double mapYpos = (container.ActualHeight) - mapYposVal;

                        DataItemXYPointsMax.Add(new Point(mapXPos, mapYpos));
                        mapXPos -= xSamplePos;

                    }

                    Double timeLineWidth = container.ActualWidth / 8;
                    // Samples per gridline spacing: with W = 240 this is 30 / 2 = 15.
                    int tickToReset = (int)(timeLineWidth / xSamplePos);
                    if (_isFirstSample)
                    {
                        // Rounds down to the half hour and keeps the seconds: at 14:47:12 the
                        // remainder is 17, giving 14:30:12, so the labels read 12:30 through
                        // 15:00.
                        int timeMinuteRemainder = (DateTime.Now.Minute) % 30;
                        _initialTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute - timeMinuteRemainder, DateTime.Now.Second);
                        lblTimeSeries0.Content = _initialTime.AddMinutes(-120.0f).ToShortTimeString();
                        lblTimeSeries1.Content = _initialTime.AddMinutes(-90.0f).ToShortTimeString();
                        lblTimeSeries2.Content = _initialTime.AddMinutes(-60.0f).ToShortTimeString();
                        lblTimeSeries3.Content = _initialTime.AddMinutes(-30.0f).ToShortTimeString();
                        lblTimeSeries4.Content = _initialTime.ToShortTimeString();
                        lblTimeSeries5.Content = _initialTime.AddMinutes(30.0f).ToShortTimeString();
                        _lastLabelTimeUpdate = _initialTime;
                    }

                    // if we reach the 30 minute boundary, do shifting event.
                    bool flagShift = false;
                    // Minutes 29 to 31 count as reaching the half hour and minutes 0 and 1 as
                    // reaching the hour; either way _initialTime becomes that boundary with the
                    // current seconds.
                    if (DateTime.Now.Minute > 28 && DateTime.Now.Minute < 32)
                    {
                        _initialTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 30, DateTime.Now.Second);
                        flagShift = true;
                    }
                    else if (DateTime.Now.Minute < 2)
                    {
                        _initialTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, DateTime.Now.Second);
                        flagShift = true;
                    }

                    // The 25-minute gap lets only the first sample in each window shift the
                    // labels; a fresh start's own sample does not, as its labels are already current.
                    if (flagShift && !_isFirstSample && ((DateTime.Now - _lastLabelTimeUpdate) > TimeSpan.FromMinutes(25)))
                    {
                        // Each label takes its right neighbour's text and the two rightmost are
                        // rebuilt from the boundary, so a shift at 15:00 turns 12:30–15:00 into
                        // 13:00–15:30; the slide offset and tick count then restart from zero.
                        lblTimeSeries0.Content = lblTimeSeries1.Content;
                        lblTimeSeries1.Content = lblTimeSeries2.Content;
                        lblTimeSeries2.Content = lblTimeSeries3.Content;
                        lblTimeSeries3.Content = lblTimeSeries4.Content;
                        lblTimeSeries4.Content = _initialTime.ToShortTimeString();
                        lblTimeSeries5.Content = _initialTime.AddMinutes(30.0f).ToShortTimeString();
                        _timeLabelOffset = 0.0f;
                        _timePoint = 0;
                        _lastLabelTimeUpdate = DateTime.Now;
                    }
                

                    if (_isFirstSample)
                    {
                        // A fresh start places lines and labels as if one step per minute had run
                        // since the last half hour: at minute 47 with tickToReset 15, _timePoint
                        // is 47 % 15 + 1 = 3 and the label offset is 17 × 2 = 34 pixels.
                        _timePoint = DateTime.Now.Minute % tickToReset;
                        _timePoint += 1;                       

                        // shifting the time lines all at once
                        _timeLabelOffset = (DateTime.Now.Minute % 30) * 2;
                        _isFirstSample = false;
                    }
                    else
                    {
                        // Otherwise each redraw advances one step: _timePoint wraps from
                        // tickToReset back to 1, and the labels slide one more sample width.
                        _timePoint = (_timePoint + 1 > tickToReset) ? 1 : _timePoint + 1;
                        _timeLabelOffset += xSamplePos;
                    }

                    // Each line sits k spacings left of the right edge, minus _timePoint steps.
                    // With W = 240 and _timePoint 3 the offset is 6, putting the lines at 234, 204
                    // and so on down to 24; when _timePoint wraps to 1, each line lands one step
                    // left of where its neighbour was, so the scroll looks continuous.
                    double timeTickOffset = xSamplePos * _timePoint;
                    double timeAccumulate = 0.0f;
                    foreach (var timeLine in _timeLines)
                    {
                        timeLine.X1 = container.ActualWidth - (timeAccumulate) - timeTickOffset;
                        timeLine.Y1 = 0;
                        timeLine.X2 = container.ActualWidth - (timeAccumulate) - timeTickOffset;
                        timeLine.Y2 = container.ActualHeight + 5;
                        timeLine.Stroke = Brushes.LightGray;
                        timeLine.StrokeThickness = 1;
                        timeAccumulate += timeLineWidth;
                    }

                 
                    // Label lefts are fixed 60 pixels apart, 2 pixels per minute across a half
                    // hour, and slide by _timeLabelOffset; they move in step with the time lines
                    // when the sample step is 2, that is when W = 240.
                    Canvas.SetLeft(lblTimeSeries0, 2 - _timeLabelOffset);
                    Canvas.SetLeft(lblTimeSeries1, 62 - _timeLabelOffset);
                    Canvas.SetLeft(lblTimeSeries2, 122 - _timeLabelOffset);
                    Canvas.SetLeft(lblTimeSeries3, 182 - _timeLabelOffset);
                    Canvas.SetLeft(lblTimeSeries4, 242 - _timeLabelOffset);
                   Canvas.SetLeft(lblTimeSeries5, 302 - _timeLabelOffset);

                    GraphLineMax.Points = DataItemXYPointsMax;
                    GraphLineAvg.Points = DataItemXYPointsAvg;

                }
            }
        }

        /// <summary>
        /// Every notification but a removal redraws and also steps the time markers, so trimming
        /// old samples neither redraws nor steps them.
        /// </summary>
        private void DataValues_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // ThreadSafeObservableCollection raises its notifications inside its dispatcher call,
            // so this runs on the thread of the dispatcher captured when the collection was
            // created. AddRange raises a single Reset, so a whole batch redraws and steps only
            // once.
            if (e.Action != NotifyCollectionChangedAction.Remove)
                ObtainPointsForValues();
        }
      
        public ThreadSafeObservableCollection<GraphDataItem> DataValues
        {
            get
            {
                return (ThreadSafeObservableCollection<GraphDataItem>)GetValue(DataValuesProperty);
            }
            set
            {
                SetValue(DataValuesProperty, value);

            }
        }
       
        /// <summary>
        /// When both values are set and differ, the old collection is unhooked and the new one
        /// hooked; a null on either side only skips that half.
        /// </summary>
        static void OnDataValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graph thisParent = (Graph)d;
            if (e.NewValue != null && e.OldValue != null)
            {
                if (!Object.ReferenceEquals(e.OldValue, e.NewValue))
                {
                    ((ThreadSafeObservableCollection<GraphDataItem>)e.OldValue).CollectionChanged -=
                        new NotifyCollectionChangedEventHandler(thisParent.DataValues_CollectionChanged);

                    ((ThreadSafeObservableCollection<GraphDataItem>)e.NewValue).CollectionChanged +=
                        new NotifyCollectionChangedEventHandler(thisParent.DataValues_CollectionChanged);
                }
                else
                {
                    ((ThreadSafeObservableCollection<GraphDataItem>)e.NewValue).CollectionChanged +=
                        new NotifyCollectionChangedEventHandler(thisParent.DataValues_CollectionChanged);
                }

            }
            else
            {
                if (e.OldValue != null)
                    ((ThreadSafeObservableCollection<GraphDataItem>)e.OldValue).CollectionChanged -=
                        new NotifyCollectionChangedEventHandler(thisParent.DataValues_CollectionChanged);

                if (e.NewValue != null)
                    ((ThreadSafeObservableCollection<GraphDataItem>)e.NewValue).CollectionChanged +=
                        new NotifyCollectionChangedEventHandler(thisParent.DataValues_CollectionChanged);
            }
        }

        public PointCollection DataItemXYPointsMax
        {
            get
            {
                return (PointCollection)GetValue(DataItemXYPointsMaxProperty);
            }
            set
            {
                SetValue(DataItemXYPointsMaxProperty, value);
            }
        }
        public PointCollection DataItemXYPointsAvg
        {
            get
            {
                return (PointCollection)GetValue(DataItemXYPointsAvgProperty);
            }
            set
            {
                SetValue(DataItemXYPointsAvgProperty, value);
            }
        }
    }
}
