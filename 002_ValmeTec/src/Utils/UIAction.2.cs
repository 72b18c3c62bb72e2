using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace ValmeTec.Utils
{
    /// <summary>
    /// Utility methods for executing code synchronously/asynchronously on
    /// the WPF UI thread.
    /// </summary>
    public static class UIAction
    {
        /// <summary>
        /// Performs an action synchronously on the WPF UI thread.
        /// </summary>
        /// <param name="action">The code to execute on the UI thread.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Do(Action action)
        {
            try
            {
                DispatcherHelper.UIDispatcher.Invoke(action);
            }
            catch (TaskCanceledException)
            {
                // suppress these, since in theory the caller is shutting down and doesn't
                // want this requested UI action to run anymore.
            }
            catch (Exception e)
            {
                Devel.LogError(e, "Error carrying out an action in the UI thread");
                throw;
            }
        }

        /// <summary>
        /// Performs an action asynchronously on the WPF UI thread.
        /// </summary>
        /// <param name="action">The code to execute on the UI thread.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginInvoke(Action action)
        {
            try
            {
                DispatcherHelper.UIDispatcher.BeginInvoke(action);
            }
            catch (TaskCanceledException)
            {
                // suppress these, since in theory the caller is shutting down and doesn't
                // want this requested UI action to run anymore.
            }
            catch (Exception e)
            {
                Devel.LogError(e, "Error carrying out an action in the UI thread");
                throw;
            }
        }

        /// <summary>
        /// Queues an action to run asynchronously on the WPF UI thread.
        /// </summary>
        /// <param name="action">The code to execute on the UI thread.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoAsync(Action action)
        {
            try
            {
                DispatcherHelper.UIDispatcher.InvokeAsync(action);
            }
            catch (TaskCanceledException)
            {
                // suppress these, since in theory the caller is shutting down and doesn't
                // want this requested UI action to run anymore.
            }
            catch (Exception e)
            {
                Devel.LogError(e, "Error carrying out an action in the UI thread");
                throw;
            }
        }
    }
}
