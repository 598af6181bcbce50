// Stand-in for the Revit 2025 UI API (Autodesk.Revit.UI): the ribbon, command data and dialogs
// that the add-in calls. The ribbon is kept in memory so that a host can list it; TaskDialog prints.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIControlledApplication
    {
        public Dictionary<string, List<RibbonPanel>> Tabs { get; } = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.ContainsKey(tabName)) throw new ArgumentException("Tab already exists: " + tabName);
            Tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!Tabs.TryGetValue(tabName, out var panels)) throw new ArgumentException("No tab " + tabName);
            return new List<RibbonPanel>(panels);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.TryGetValue(tabName, out var panels)) throw new ArgumentException("No tab " + tabName);
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var data = itemData as PushButtonData;
            var button = new PushButton
            {
                Name = itemData.Name, ItemText = itemData.Text, ToolTip = itemData.ToolTip,
                AssemblyName = data?.AssemblyName, ClassName = data?.ClassName
            };
            Items.Add(button);
            return button;
        }
    }

    public abstract class RibbonItemData
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class RibbonItem
    {
        public string Name { get; set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Document document) { ActiveUIDocument = new UIDocument(document); ExternalEvent.Host = ExternalEvent.Host ?? this; }
        public UIDocument ActiveUIDocument { get; }
        /// <summary>
        /// Always IntPtr.Zero in this stub, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public IList<UIView> GetOpenUIViews() =>
            Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) };
        /// <summary>
        /// Both ShowElements overloads and RefreshActiveView do nothing here; in Revit they bring
        /// the given elements into view and redraw the active view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { }
        public void ShowElements(ElementId id) { }
        public void RefreshActiveView() { }
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>
        /// ZoomToFit and ZoomAndCenterRectangle change nothing here, and GetZoomCorners returns the
        /// same two fixed corners, whereas Revit zooms the view and reports its current corners.
        /// </summary>
        public void ZoomToFit() { }
        public void ZoomAndCenterRectangle(XYZ min, XYZ max) { }
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { XYZ.Zero, new XYZ(100, 100, 0) };
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Revit runs a raised event's handler when it is idle; the stand-in runs it at once on the host's application.</summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static UIApplication Host { get; set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        /// <summary>
        /// Always false in this stub, because Raise runs the handler at once; in Revit it is true
        /// while a raised event is still waiting to run.
        /// </summary>
        public bool IsPending => false;
        public ExternalEventRequest Raise()
        {
            if (Host == null) return ExternalEventRequest.Pending;
            _handler.Execute(Host);
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() { }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; }

        /// <summary>
        /// Command links are dropped in this stub, unlike Revit, which shows them as choices in the
        /// dialog.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction, string supportingText = null) { }

        // No user answers outside Revit: the dialog prints and is closed.
        public TaskDialogResult Show()
        {
            Show(Title, MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : "\n" + MainContent));
            return AllowCancellation ? TaskDialogResult.Cancel : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Close;
        }

        /// <summary>
        /// The buttons argument is ignored here and Close is always returned, while Revit shows
        /// those buttons and returns the one the user pressed.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Show(title, mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The user's picks, read from the host's input: each pick takes the next queued element (or
    /// point); an empty queue is the user pressing Esc, which Revit reports as OperationCanceledException.
    /// </summary>
    public class Selection
    {
        private readonly Document _document;
        private ICollection<ElementId> _selected = new List<ElementId>();
        internal Selection(Document document) { _document = document; }
        public Queue<ElementId> QueuedPicks { get; } = new Queue<ElementId>();
        public Queue<XYZ> QueuedPoints { get; } = new Queue<XYZ>();

        public Reference PickObject(ObjectType type, string prompt = null) => PickObject(type, null, prompt);

        public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt = null)
        {
            while (QueuedPicks.Count > 0)
            {
                Element e = _document.GetElement(QueuedPicks.Dequeue());
                if (e != null && (filter == null || filter.AllowElement(e)))
                    return new Reference(e) { GlobalPoint = (e.Location as LocationPoint)?.Point };
            }
            throw new Exceptions.OperationCanceledException("Seleção cancelada.");
        }

        public IList<Reference> PickObjects(ObjectType type, string prompt = null) => PickObjects(type, null, prompt);

        public IList<Reference> PickObjects(ObjectType type, ISelectionFilter filter, string prompt = null)
        {
            var picks = new List<Reference>();
            while (QueuedPicks.Count > 0)
            {
                Element e = _document.GetElement(QueuedPicks.Dequeue());
                if (e != null && (filter == null || filter.AllowElement(e))) picks.Add(new Reference(e));
            }
            if (picks.Count == 0) throw new Exceptions.OperationCanceledException("Seleção cancelada.");
            return picks;
        }

        public IList<Element> PickElementsByRectangle(ISelectionFilter filter, string prompt = null) =>
            PickObjects(ObjectType.Element, filter, prompt).Select(r => _document.GetElement(r)).ToList();

        public XYZ PickPoint(string prompt = null) => PickPoint(ObjectSnapTypes.None, prompt);

        /// <summary>
        /// The snap setting and the prompt are ignored in this stub; Revit shows the prompt and
        /// snaps the picked point to the chosen kinds of point.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snap, string prompt = null)
        {
            if (QueuedPoints.Count == 0) throw new Exceptions.OperationCanceledException("Seleção cancelada.");
            return QueuedPoints.Dequeue();
        }

        public ICollection<ElementId> GetElementIds() => _selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _selected = ids.ToList();
    }

    [Flags]
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4 }
}
