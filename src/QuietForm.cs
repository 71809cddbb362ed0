/*
 * Builds a form whose extended window styles are fixed in the constructor and merged into
 * CreateParams, so they take effect when its handle is created. The caller chooses only whether it
 * is topmost.
 */
using System.Windows.Forms;

namespace WindowRecess
{
    // A borderless, layered, click-through tool window that is never
    // activated and stays out of the taskbar.
    sealed class QuietForm : Form
    {
        readonly int exStyle;

        public QuietForm(bool topmost)
        {
            exStyle = Native.WS_EX_TOOLWINDOW | Native.WS_EX_TRANSPARENT | Native.WS_EX_NOACTIVATE
                | Native.WS_EX_LAYERED | (topmost ? Native.WS_EX_TOPMOST : 0);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // OR-ing adds these styles to the ones the base form computes rather than
                // replacing them.
                cp.ExStyle |= exStyle;
                return cp;
            }
        }
    }
}
