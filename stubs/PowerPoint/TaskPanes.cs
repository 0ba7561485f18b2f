// Stand-in for PowerPoint's custom task panes: the ICTPFactory it hands to an add-in's
// ICustomTaskPaneConsumer.CTPFactoryAvailable and the panes that factory makes. As COM does through
// the registry, the factory finds the content control's class by its ProgId (here among the loaded
// assemblies) and creates it; the factory keeps the panes it shows until they are deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public delegate void _CustomTaskPaneEvents_VisibleStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

    public delegate void _CustomTaskPaneEvents_DockPositionStateChangeEventHandler(CustomTaskPane CustomTaskPaneInst);

    public class CTPFactory : ICTPFactory
    {
        public List<TaskPane> Panes { get; } = new List<TaskPane>();

        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                .FirstOrDefault(candidate => string.Equals(candidate.GetCustomAttribute<ProgIdAttribute>()?.Value, CTPAxID, StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new COMException("No control is registered as " + CTPAxID + ".");
            var pane = new TaskPane(this, Activator.CreateInstance(type), CTPParentWindow);
            Panes.Add(pane);
            return pane;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(type => type != null); }
        }
    }

    /// <summary>A pane starts hidden and docked right, as PowerPoint's do; changes raise the pane's events.</summary>
    public class TaskPane : CustomTaskPane
    {
        private readonly CTPFactory _factory;
        private bool _visible;
        private MsoCTPDockPosition _dockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;

        internal TaskPane(CTPFactory factory, object contentControl, object window)
        {
            _factory = factory;
            ContentControl = contentControl;
            Window = window;
        }

        public event _CustomTaskPaneEvents_VisibleStateChangeEventHandler VisibleStateChange;
        public event _CustomTaskPaneEvents_DockPositionStateChangeEventHandler DockPositionStateChange;

        public object ContentControl { get; }
        public object Window { get; }
        public int Width { get; set; } = 200;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleStateChange?.Invoke(this);
            }
        }

        public MsoCTPDockPosition DockPosition
        {
            get => _dockPosition;
            set
            {
                if (_dockPosition == value) return;
                _dockPosition = value;
                DockPositionStateChange?.Invoke(this);
            }
        }

        public void Delete()
        {
            _factory.Panes.Remove(this);
            (ContentControl as IDisposable)?.Dispose();
        }
    }
}
