// Plain stand-in for RhinoCommon's dialogs, input and plug-in types (see Rhino.cs). Every dialog and
// prompt answers as cancelled.
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.UI
{
    public class SaveFileDialog
    {
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        public bool ShowSaveDialog() => false;
    }

    public class OpenFileDialog
    {
        public string Filter { get; set; }
        public bool MultiSelect { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }

        public bool ShowOpenDialog() => false;
    }

    public static class Dialogs
    {
        /// <summary>
        /// The colour passed in is left as it was, since no dialog is shown.
        /// </summary>
        public static bool ShowColorDialog(ref Color color) => false;
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel,
        Object,
    }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        public ObjectType GeometryFilter { get; set; }

        /// <summary>
        /// The prompt is dropped in this stub, whereas RhinoCommon shows it on the command line.
        /// </summary>
        public void SetCommandPrompt(string prompt)
        {
        }

        public GetResult GetMultiple(int minimumNumber, int maximumNumber) => GetResult.Cancel;

        public ObjRef[] Objects() => new ObjRef[0];
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure,
    }

    public enum RunMode
    {
        Interactive,
        Scripted,
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}
