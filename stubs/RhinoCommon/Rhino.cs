// Plain stand-in for RhinoCommon, the API of the Rhino CAD program: exactly the types and members
// Prism calls, over one in-memory document with a layer table and an object table. Dialogs answer
// as cancelled. It lets Prism build here; in Rhino the real RhinoCommon is used.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        // Nothing selects objects in this stand-in, so the selection events are never raised.
#pragma warning disable CS0067
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
#pragma warning restore CS0067

        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; } = new ViewTable();

        private uint _undoRecord;

        public uint BeginUndoRecord(string description) => ++_undoRecord;

        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber == _undoRecord;
    }

    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}

namespace Rhino.FileIO
{
    internal static class Namespace
    {
    }
}

namespace Rhino.Display
{
    internal static class Namespace
    {
    }
}
