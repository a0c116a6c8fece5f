using System;
using System.Windows.Forms;
using System.Drawing;

namespace Cydarel
{
    /// <summary>
    /// Shows each message box owned by a tiny topmost helper form so it does not open under other
    /// windows.
    /// </summary>
    public static class PopupMessage
    {
        /// <summary>
        /// Need to active first otherwise messagecomes 
        /// under application and can not be read if application has focus
        /// </summary>
        public static DialogResult Show(String message)
        {
            return Show(message, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult Show(String message, String title)
        {
            return Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons)
        {
            return Show(message, title, buttons, MessageBoxIcon.Information);
        }

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Form f = new Form();
            f.Size = new Size(1, 1);
            f.StartPosition = FormStartPosition.Manual;
            Rectangle desk = SystemInformation.VirtualScreen;
            // move out of the visible desktop
            f.Location = new Point(desk.Bottom + 10, desk.Right + 10);
            // make sure has Focus oherwise is left under application
            f.Show();
            f.Focus();
            f.BringToFront();
            f.TopMost = true;
            // The box is modal to the helper form, which is disposed as soon as the box closes.
            DialogResult res = MessageBox.Show(f, message, title, buttons, icon);
            f.Dispose();
            return res;
        }
    }
}
