/*
 * Registers the add-in with its host at startup: one ribbon panel holding two push buttons, each
 * naming an export command class of this same assembly, which the host loads and creates by that
 * name when the button is clicked.
 */
using Autodesk.Revit.UI;

namespace RevitExporter
{
    // The class Revit loads: a ribbon panel with a button for each export command.
    public class CsAddpanel : IExternalApplication
    {
        /// <summary>
        /// Holds the application from the latest OnStartup; OnShutdown leaves it set.
        /// </summary>
        public static UIControlledApplication m_application = null;

        public Result OnStartup(UIControlledApplication application)
        {
            m_application = application;
            string assembly = typeof(CsAddpanel).Assembly.Location;
            RibbonPanel panel = application.CreateRibbonPanel("RevitExporter");
            panel.AddItem(new PushButtonData("ExportModel", "导出模型", assembly, typeof(ExportModelCommand).FullName));
            panel.AddItem(new PushButtonData("ExportDebugTrace", "调试导出", assembly, typeof(ExportDebugTraceCommand).FullName));
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
