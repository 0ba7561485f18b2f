using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// The sidebar as a tool window along the right edge of a PowerPoint document window, used when
    /// the host offers no task pane factory. Closing it by hand only hides it and reports that;
    /// Shutdown closes it for good without the report.
    /// </summary>
    internal sealed class AttachedSidebarWindow : Form
    {
        private const int GWL_HWNDPARENT = -8;
        private readonly IntPtr _ownerHwnd;
        private readonly Action _closedByUser;
        private bool _shuttingDown;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out RECT rect);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr window, int index, int value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr window, int index, IntPtr value);

        private struct RECT { public int Left, Top, Right, Bottom; }

        public AttachedSidebarWindow(IntPtr ownerHwnd, Action closedByUser)
        {
            _ownerHwnd = ownerHwnd;
            _closedByUser = closedByUser;
            Text = "Bririto";
            Width = 360;
            Height = 640;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            Controls.Add(new SidebarPaneControl { Dock = DockStyle.Fill });
        }

        public void ShowAttached()
        {
            // Owned by the PowerPoint window, it stays above it and minimises with it, and is laid
            // along its right edge at full height. Where the calls to set or read the owner throw,
            // the window is made topmost instead, as Native.AttachToHost does for the WPF windows.
            try
            {
                if (IntPtr.Size == 8) SetWindowLongPtr64(Handle, GWL_HWNDPARENT, _ownerHwnd);
                else SetWindowLong32(Handle, GWL_HWNDPARENT, _ownerHwnd.ToInt32());
                RECT owner;
                if (GetWindowRect(_ownerHwnd, out owner)) SetBounds(owner.Right - Width, owner.Top, Width, owner.Bottom - owner.Top);
            }
            catch { TopMost = true; }
            Show();
        }

        public void Shutdown()
        {
            _shuttingDown = true;
            Close();
            Dispose();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (_shuttingDown || e.CloseReason != CloseReason.UserClosing) return;
            // Kept alive and hidden, so the sidebar can be shown again for the same window.
            e.Cancel = true;
            Hide();
            _closedByUser?.Invoke();
        }
    }
}
