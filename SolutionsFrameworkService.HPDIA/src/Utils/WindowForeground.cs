/*
 * Restores a minimized window and brings it to the front, using either the Form itself or its
 * window handle.
 */
using System;
using System.Windows.Forms;

namespace SolutionsFrameworkService.HPDIA.Utils
{
    /// <summary>
    /// Brings the assistant's window forward with the managed Form calls.
    /// </summary>
    internal static class WindowForeground
    {
        public static void BringToFront(Form form)
        {
            // Null, disposed and hidden forms are ignored, so calling this early or late does
            // nothing.
            if (form == null || form.IsDisposed || !form.Visible) return;
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.BringToFront();
            form.Activate();
        }

        public static void SetForegroundWindow(IntPtr handle)
        {
            // FromHandle returns null for a handle that is not a control of this process, and then
            // nothing happens.
            Form form = Control.FromHandle(handle) as Form;
            if (form != null) BringToFront(form);
        }
    }
}
