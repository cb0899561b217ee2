/*
 * Shows an exception's message and stack trace in a Revit task dialog with a fixed error caption.
 */
using System;
using Autodesk.Revit.UI;
namespace RevitExporter
{
    class MyException
    {
       public static void ShowException(Exception e)
        {
            TaskDialog task = new TaskDialog("错误");
            task.MainInstruction = "错误信息：";
            // The line break keeps the message apart from the stack trace appended next.
            task.MainContent = e.Message + "\r\n";
            task.MainContent += e.StackTrace;
            task.Show();
        }
    }
}
