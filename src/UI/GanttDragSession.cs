using System.Windows;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// One drag's handle on the readout: whether the drag was cancelled, and ending it.
    /// </summary>
    internal sealed class GanttDragSession
    {
        private readonly GanttDragReadout _readout;
        /// <summary>
        /// The token ties this session to one drag, so a cancel or end cannot affect a later drag.
        /// </summary>
        private readonly int _token;

        internal GanttDragSession(GanttDragReadout readout, int token)
        {
            _readout = readout;
            _token = token;
        }

        /// <summary>True when the drag was cancelled, so the mouse-up that ends it must commit nothing.</summary>
        public bool Cancelled { get { return _readout != null && _readout.WasCancelled(_token); } }

        public void End() { if (_readout != null) _readout.End(_token); }
    }
}
