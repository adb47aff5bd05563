/*
 * Wraps an inner graph control and passes its own DataValues collection on to it, so a collection
 * set on the ticker drives the graph's redraws.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPFTicker
{
    /// <summary>
    /// Interaction logic for GraphTicker.xaml
    /// </summary>
    public partial class GraphTicker : UserControl
    {
        public static readonly DependencyProperty DataValuesProperty =
            DependencyProperty.Register
            (
            "DataValues",
            typeof(ThreadSafeObservableCollection<GraphDataItem>),
            typeof(GraphTicker),
            new FrameworkPropertyMetadata(null, OnDataValuesChanged)
            );

        public GraphTicker()
        {
            InitializeComponent();
            // Bindings under this control resolve against the inner graph.
            this.DataContext = graph;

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

        #region helpers

        static void OnDataValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GraphTicker thisParent = (GraphTicker)d;           

            // Only non-null collections are passed on, so setting null leaves the graph attached
            // to the previous collection and still redrawing from it.
            if (e.NewValue != null)
            {
                thisParent.graph.DataValues = (ThreadSafeObservableCollection<GraphDataItem>)e.NewValue;
               
            }
        }


        #endregion helpers      
    }
}
