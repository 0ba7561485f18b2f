/*
 * Keeps one sidebar per PowerPoint document window, keyed by window handle. A native custom task
 * pane is used when a factory is available, and an attached fallback window is used otherwise.
 * _canCreate gates creation and visibility changes, and _defaultVisible carries the last chosen
 * visibility to panes created later. _visibilityChanged fires after visibility changes made here,
 * through the fallback's callback or through OnDockChange. Panes are removed per presentation, all
 * at once, or on Dispose, which also blocks further creation.
 */
using System;
using System.Collections.Generic;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Bririto.Addin.Services
{
    internal sealed partial class SidebarPaneManager : IDisposable
    {
        private const int DefaultWidth = 360;
        private readonly PowerPoint.Application _app;
        private readonly Action _visibilityChanged;
        private readonly Func<bool> _canCreate;
        private Office.ICTPFactory _factory;
        private bool _disposed;
        private readonly Dictionary<int, PaneEntry> _panes = new Dictionary<int, PaneEntry>();
        private bool _defaultVisible = true;

        public SidebarPaneManager(PowerPoint.Application app, Action visibilityChanged, Func<bool> canCreate = null)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _visibilityChanged = visibilityChanged;
            _canCreate = canCreate ?? (() => true);
        }

        public void SetFactory(Office.ICTPFactory factory)
        {
            // A disposed manager or a null factory is ignored. Each non-null factory rebuilds all
            // existing panes.
            if (_disposed || factory == null) return;
            _factory = factory;
            // Replace any pane created before the native factory arrived.
            foreach (int hwnd in new List<int>(_panes.Keys)) Remove(hwnd);
            // Only the active window gets a pane immediately; other windows get one when
            // EnsureForWindow is called for them.
            if (_canCreate()) EnsureForActiveWindow();
        }

        public void EnsureForActiveWindow()
        {
            if (_disposed || !_canCreate()) return;
            PowerPoint.DocumentWindow window;
            try { window = _app.ActiveWindow; } catch { return; }
            EnsureForWindow(window);
        }

        public void EnsureForWindow(PowerPoint.DocumentWindow window)
        {
            if (_disposed || window == null || !_canCreate()) return;
            int hwnd;
            try { hwnd = window.HWND; } catch { return; }
            // A window that is already tracked is left alone, so a window never gets a second
            // pane. If the native pane is not created, the fallback is tried. If both fail,
            // nothing is stored and a later call tries again.
            if (_panes.ContainsKey(hwnd)) return;
            PaneEntry entry = null;
            if (_factory != null)
            {
                entry = TryCreateNative(window, hwnd);
            }
            if (entry == null)
            {
                entry = TryCreateFallback(window, hwnd);
            }
            if (entry != null) _panes.Add(hwnd, entry);
        }

        /// <summary>
        /// When the active window has no pane, this reports the remembered default rather than
        /// false, and it never creates a pane.
        /// </summary>
        public bool IsVisibleForActiveWindow()
        {
            PaneEntry entry = ActiveEntry(false);
            return entry != null ? entry.Visible : _defaultVisible;
        }

        public void SetVisibleForActiveWindow(bool visible)
        {
            if (!_canCreate()) return;
            // The default is updated before the lookup, so a fallback created by ActiveEntry(true)
            // already starts in the requested state. Showing a native pane also docks it on the
            // right, and on an error the change notification is skipped.
            _defaultVisible = visible;
            PaneEntry entry = ActiveEntry(true);
            if (entry == null) return;
            try
            {
                if (entry.NativePane != null)
                {
                    entry.NativePane.Visible = visible;
                    if (visible) entry.NativePane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                }
                else if (entry.FallbackWindow != null)
                {
                    if (visible) entry.FallbackWindow.ShowAttached();
                    else entry.FallbackWindow.Hide();
                }
                _visibilityChanged?.Invoke();
            }
            catch (Exception ex) { Log.Error("SetVisibleForActiveWindow", ex); }
        }

        public void RemoveForPresentation(PowerPoint.Presentation presentation)
        {
            if (presentation == null) return;
            // Keys are collected first because Remove edits the dictionary. A window whose
            // presentation cannot be read is treated as stale.
            var stale = new List<int>();
            foreach (var pair in _panes)
            {
                try { if (ReferenceEquals(pair.Value.Window.Presentation, presentation)) stale.Add(pair.Key); }
                catch { stale.Add(pair.Key); }
            }
            foreach (int hwnd in stale) Remove(hwnd);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // _disposed is set first so the Ensure methods refuse to create panes from here on.
            // RemoveAll leaves it unset, so panes can be created again afterwards.
            _disposed = true;
            foreach (int hwnd in new List<int>(_panes.Keys)) Remove(hwnd);
        }

        public void RemoveAll()
        {
            foreach (int hwnd in new List<int>(_panes.Keys)) Remove(hwnd);
        }

        private PaneEntry TryCreateFallback(PowerPoint.DocumentWindow window, int hwnd)
        {
            try
            {
                // The callback given to the fallback sets the default to hidden and notifies, so
                // windows created afterwards also start hidden.
                var fallback = new UI.AttachedSidebarWindow(
                    new IntPtr(hwnd),
                    () =>
                    {
                        try { _defaultVisible = false; } catch { }
                        _visibilityChanged?.Invoke();
                    });
                if (_defaultVisible) fallback.ShowAttached();
                Log.Write("Sidebar fallback attached to window " + hwnd + "; " +
                    "visible=" + _defaultVisible);
                return new PaneEntry { Window = window, FallbackWindow = fallback };
            }
            catch (Exception ex) { Log.Error("TryCreateFallback", ex); return null; }
        }

        /// <summary>
        /// With create true, this may build a pane through EnsureForWindow, which still respects
        /// _canCreate and can leave the result null.
        /// </summary>
        private PaneEntry ActiveEntry(bool create)
        {
            PowerPoint.DocumentWindow window;
            int hwnd;
            try { window = _app.ActiveWindow; hwnd = window.HWND; } catch { return null; }
            PaneEntry entry;
            if (_panes.TryGetValue(hwnd, out entry)) return entry;
            if (!create) return null;
            EnsureForWindow(window);
            _panes.TryGetValue(hwnd, out entry);
            return entry;
        }

        private void Remove(int hwnd)
        {
            PaneEntry entry;
            if (!_panes.TryGetValue(hwnd, out entry)) return;
            // The key is removed before teardown, so a failing Delete or Shutdown never leaves a
            // stale entry. Each teardown error is swallowed on its own.
            _panes.Remove(hwnd);
            try { if (entry.NativePane != null) entry.NativePane.Delete(); } catch { }
            try { if (entry.FallbackWindow != null) entry.FallbackWindow.Shutdown(); } catch { }
            Log.Write("Sidebar removed for window " + hwnd);
        }

        /// <summary>
        /// Copies the changed pane's visibility into the default and notifies; any error reading
        /// the pane is ignored.
        /// </summary>
        private void OnDockChange(Office.CustomTaskPane changedPane)
        {
            try
            {
                _defaultVisible = changedPane.Visible;
                _visibilityChanged?.Invoke();
            }
            catch { }
        }

        private sealed class PaneEntry
        {
            public PowerPoint.DocumentWindow Window;
            public Office.CustomTaskPane NativePane;
            public UI.AttachedSidebarWindow FallbackWindow;

            /// <summary>
            /// A native pane's visibility takes precedence; an entry with neither a native pane nor
            /// a fallback counts as hidden.
            /// </summary>
            public bool Visible
            {
                get
                {
                    if (NativePane != null) return NativePane.Visible;
                    return FallbackWindow != null && FallbackWindow.Visible;
                }
            }
        }
    }
}
