/*
 * Code-behind for a user control whose content is defined entirely in XAML.
 */
using System.Windows.Controls;

namespace T2Xpert
{
    public partial class PlpViewControl : UserControl
    {
        public PlpViewControl()
        {
            // Required to initialize variables
            InitializeComponent();
        }
    }
}
