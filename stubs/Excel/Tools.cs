// Stand-in for the VSTO runtime (Microsoft.Office.Tools): the add-in base class that Excel loads,
// and the task panes it docks. Only the members the add-in calls, plus what the host needs to
// raise Startup and Shutdown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class AddInBase
    {
        public AddInBase()
        {
            CustomTaskPanes = new CustomTaskPaneCollection();
        }

        public Microsoft.Office.Interop.Excel.Application Application { get; set; }
        public CustomTaskPaneCollection CustomTaskPanes { get; private set; }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        internal void RaiseStartup() { if (Startup != null) Startup(this, EventArgs.Empty); }
        internal void RaiseShutdown() { if (Shutdown != null) Shutdown(this, EventArgs.Empty); }
    }

    public class CustomTaskPaneCollection : IEnumerable
    {
        private readonly List<CustomTaskPane> mPanes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title)
        {
            CustomTaskPane pane = new CustomTaskPane(control, title);
            mPanes.Add(pane);
            return pane;
        }

        public IEnumerator GetEnumerator() { return mPanes.GetEnumerator(); }
    }

    public class CustomTaskPane
    {
        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public UserControl Control { get; private set; }
        public string Title { get; set; }
        public bool Visible { get; set; }
    }
}

// The add-in imports these namespaces and calls nothing in them; a namespace needs one type to be
// seen from another assembly, so each holds an empty marker.
namespace Microsoft.Office.Tools.Excel
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    internal static class NamespaceMarker { }
}
