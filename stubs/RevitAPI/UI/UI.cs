// A plain stand-in for Revit's API (Autodesk.Revit.UI, Attributes, Exceptions), written for this
// project: Revit, the host, is not here. Only the members the add-in calls, plus the host's own
// part that runs raised external events when it is idle.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum JournalingMode { NoCommandData, UsingCommandData }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class JournalingAttribute : Attribute { public JournalingAttribute(JournalingMode mode) { Mode = mode; } public JournalingMode Mode { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption option) { Option = option; } public RegenerationOption Option { get; } }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, Face, PointOnElement }

    public class Selection
    {
        private readonly Document document;
        internal Selection(Document document) { this.document = document; }
        public ICollection<ElementId> GetElementIds() => document.Selected.ToList();

        /// <summary>
        /// Hands out the model's picks in order; when none is left the user presses Esc.
        /// </summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            if (document.Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return document.Picks.Dequeue();
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ApplicationClosingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum TaskDialogResult { None, Ok, Cancel }

    public static class TaskDialog
    {
        /// <summary>
        /// Unlike Revit, whose TaskDialog.Show opens a modal dialog and returns the button the user
        /// pressed, this stub only writes "title: instruction" to the console and always returns
        /// Ok. CommandTests reads the commands' messages from that console text.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Ok;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public event EventHandler<Events.ApplicationClosingEventArgs> ApplicationClosing;

        /// <summary>
        /// The host's part: when it is idle it runs the handlers of the raised external events.
        /// </summary>
        public void OnIdle()
        {
            while (ExternalEvent.Pending.Count > 0)
            {
                ExternalEvent.Pending.Dequeue().Execute(this);
            }
        }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent
    {
        internal static readonly Queue<IExternalEventHandler> Pending = new Queue<IExternalEventHandler>();
        private readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (Pending.Contains(handler)) return ExternalEventRequest.Pending;
            Pending.Enqueue(handler);
            return ExternalEventRequest.Accepted;
        }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane
    {
        internal DockablePane(IDockablePaneProvider provider) { Provider = provider; }
        internal IDockablePaneProvider Provider { get; }
        internal bool Hidden { get; private set; }
        /// <summary>
        /// In this stub Hide only sets the Hidden flag and nothing changes on screen, unlike Revit,
        /// which hides the docked pane.
        /// </summary>
        public void Hide() => Hidden = true;
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<Guid, DockablePane> panes = new Dictionary<Guid, DockablePane>();
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication application) { ControlledApplication = application; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            provider.SetupDockablePane(new DockablePaneProviderData());
            panes.Add(id.Guid, new DockablePane(provider));
        }

        public DockablePane GetDockablePane(DockablePaneId id) => panes[id.Guid];
    }
}
