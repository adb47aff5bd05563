using System;
using System.Threading;
using System.Windows.Threading;

namespace WPFTicker
{
    /// <summary>
    /// Provides extension methods for WPF Controls.
    /// </summary>
    public static class WPFControlThreadingExtensions
    {
        /// <summary>
        /// Runs action on the dispatcher's thread and blocks the caller until it finishes. On that
        /// thread it runs directly.
        /// </summary>
        public static void InvokeIfRequired(this Dispatcher disp, Action action, DispatcherPriority priority)
        {
            if (disp.Thread != Thread.CurrentThread)
                disp.Invoke(priority, action);
            else
                action();
        }
    }
}
