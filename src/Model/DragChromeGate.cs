/*
 * Latches the first pointer move that strays far enough from the press point. Opened returns true
 * only once, on the first point whose X or Y distance reaches the threshold, and returns false
 * after that; IsOpen reports the latched state.
 */
using System;

namespace Bririto.Addin.Model
{
    public sealed class DragChromeGate
    {
        public const double MovementPx = 3d;

        private readonly double _downX;
        private readonly double _downY;
        private readonly double _threshold;
        private bool _open;

        public DragChromeGate(double downX, double downY)
            : this(downX, downY, MovementPx)
        {
        }

        public DragChromeGate(double downX, double downY, double movementPx)
        {
            _downX = downX;
            _downY = downY;
            // A negative threshold becomes 0, and then any point other than the press point opens
            // the gate.
            _threshold = Math.Max(movementPx, 0d);
        }

        public bool IsOpen { get { return _open; } }

        public bool Opened(double x, double y)
        {
            if (_open)
            {
                return false;
            }
            if (x == _downX && y == _downY)
            {
                return false;
            }
            // With the default of 3 px, a move of (2, 2) stays closed and (3, 0) opens.
            if (Math.Abs(x - _downX) < _threshold && Math.Abs(y - _downY) < _threshold)
            {
                return false;
            }

            _open = true;
            return true;
        }
    }
}
