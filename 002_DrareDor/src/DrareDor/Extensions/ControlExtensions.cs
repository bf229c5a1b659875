using System;
using System.Windows.Forms;

namespace DrareDor.Extensions
{
    /// <summary>
    /// Extension methods for WinForms <see cref="Control"/> to support safe UI updates from background threads.
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// Executes the specified <paramref name="action"/> on the UI thread.
        /// If the current caller is already on the UI thread, the action is invoked synchronously.
        /// Otherwise, it is marshalled via <see cref="Control.BeginInvoke(Delegate)"/> (fire-and-forget, non-blocking).
        /// </summary>
        /// <param name="control">The control whose UI thread to marshal the action onto (e.g. the <see cref="Form"/>).</param>
        /// <param name="action">The delegate to execute on the UI thread.</param>
        public static void InvokeIfRequired(this Control control, Action action)
        {
            // Touching a control from a thread other than its creator throws in Windows Forms, so
            // work from background threads is routed through the control's own thread.
            if (control.InvokeRequired)
            {
                // Returns at once; the action runs later, so the caller must not rely on its
                // effects and any exception surfaces on the UI thread, not here. Throws if the
                // control handle has not been created or is disposed.
                control.BeginInvoke(action);
            }
            else
            {
                // Runs inline on the UI thread, so here the call blocks until the action
                // completes.
                action();
            }
        }
    }
}
