// A plain stand-in of the Revit API's user interface, not Autodesk's code: a task dialog writes its title and
// text to standard error; a ribbon panel keeps its push buttons, so the program playing Revit finds each
// command's class by name.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum TaskDialogResult { Close = 8 }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }

        /// <summary>
        /// Show returns Close at once in this stub, while Revit keeps the dialog open until the
        /// user closes it.
        /// </summary>
        public TaskDialogResult Show()
        {
            Console.Error.WriteLine("[" + Title + "] " + MainInstruction + Environment.NewLine + MainContent);
            return TaskDialogResult.Close;
        }
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }

        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            RibbonPanel panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels() => panels;
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only PushButtonData passes this cast, and any other item data throws
            // InvalidCastException, while Revit's AddItem also takes other kinds of item data.
            PushButton button = new PushButton((PushButtonData)itemData);
            items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => items;
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name, string text) { Name = name; Text = text; }

        public string Name { get; }
        public string Text { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(string name, string itemText) { Name = name; ItemText = itemText; }

        public string Name { get; }
        public string ItemText { get; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }
}
