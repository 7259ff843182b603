// Stand-in for RhinoCommon's document, command, plug-in and picking API (Rhino itself is not
// rebuilt). The host stand-in (stubs/RhinoHost) adds objects, runs commands, answers picks and
// undoes through the members marked "host".
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        /// <summary>Set by the host.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; }
        public ViewTable Views { get; }

        private readonly List<(uint Serial, List<(RhinoObject Object, GeometryBase Before)> Changes)> _undo =
            new List<(uint, List<(RhinoObject, GeometryBase)>)>();
        private uint _nextSerial = 1;
        internal List<(RhinoObject Object, GeometryBase Before)> OpenRecord;

        public RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>
        /// The description is ignored here, while Rhino shows it as the name of the undo step.
        /// </summary>
        public uint BeginUndoRecord(string description)
        {
            OpenRecord = new List<(RhinoObject, GeometryBase)>();
            _undo.Add((_nextSerial, OpenRecord));
            return _nextSerial++;
        }

        /// <summary>
        /// Any serial closes the one open record; the result only tells whether that serial was
        /// ever handed out, so after two begins (serials 1 and 2) ending 7 still closes the record
        /// but gives false.
        /// </summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            OpenRecord = null;
            return _undo.Any(r => r.Serial == undoRecordSerialNumber);
        }

        /// <summary>Host: puts back every geometry that the last undo record replaced.</summary>
        public bool Undo()
        {
            if (_undo.Count == 0) return false;
            var record = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            for (int i = record.Changes.Count - 1; i >= 0; i--) record.Changes[i].Object.Geometry = record.Changes[i].Before;
            return true;
        }
    }

    public sealed class ObjectTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>Host: every object added, deleted ones too, numbered from 1 in this order.</summary>
        public IReadOnlyList<RhinoObject> InOrder => _objects;

        /// <summary>Host: adds the geometry as a new object.</summary>
        public Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(Guid.NewGuid(), geometry);
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject Find(Guid objectId) => _objects.FirstOrDefault(o => o.Id == objectId && !o.IsDeleted);

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = Find(objectId);
            if (obj == null) return false;
            obj.IsDeleted = true;
            return true;
        }

        public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh);
        public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep);
        public bool Replace(Guid objectId, Surface surface) => ReplaceGeometry(objectId, surface);
        public bool Replace(Guid objectId, Curve curve) => ReplaceGeometry(objectId, curve);

        private bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
        {
            var obj = Find(objectId);
            if (obj == null || geometry == null) return false;
            _doc.OpenRecord?.Add((obj, obj.Geometry));
            obj.Geometry = geometry;
            return true;
        }
    }

    /// <summary>There is no viewport: a redraw prints one line per object of the document.</summary>
    public sealed class ViewTable
    {
        private readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc doc) { _doc = doc; }

        public void Redraw()
        {
            var objects = _doc.Objects.InOrder;
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i].IsDeleted) continue;
                var box = objects[i].Geometry.GetBoundingBox(true);
                Console.WriteLine($"  {i + 1}  {objects[i].Geometry.GetType().Name}  {objects[i].Id}  bbox ({box.Min}) - ({box.Max})");
            }
        }
    }

    namespace DocObjects
    {
        [Flags]
        public enum ObjectType : uint
        {
            None = 0,
            Curve = 0x4,
            Surface = 0x8,
            Brep = 0x10,
            Mesh = 0x20,
            Extrusion = 0x40000000
        }

        public sealed class RhinoObject
        {
            internal RhinoObject(Guid id, GeometryBase geometry) { Id = id; Geometry = geometry; }

            public Guid Id { get; }
            public GeometryBase Geometry { get; internal set; }
            public bool IsDeleted { get; internal set; }
        }

        public sealed class ObjRef
        {
            private readonly RhinoDoc _doc;

            public ObjRef(RhinoDoc doc, Guid id) { _doc = doc; ObjectId = id; }

            public Guid ObjectId { get; }

            /// <summary>The object's current geometry, or null once it is deleted.</summary>
            public GeometryBase Geometry() => _doc.Objects.Find(ObjectId)?.Geometry;
        }
    }

    namespace Commands
    {
        public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

        public enum RunMode { Interactive = 0, Scripted = 1 }

        public abstract class Command
        {
            public abstract string EnglishName { get; }

            protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

            /// <summary>Host: runs the command as if typed at the command line.</summary>
            public Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
        }
    }

    namespace PlugIns
    {
        public abstract class PlugIn { }
    }

    namespace Input.Custom
    {
        public sealed class GetObject
        {
            /// <summary>Host: answers a pick with a document object, or null to cancel.</summary>
            public static Func<GetObject, RhinoObject> PickHandler;

            private RhinoObject _picked;
            private Result _result = Result.Nothing;

            public string CommandPrompt { get; private set; }
            public ObjectType GeometryFilter { get; set; }
            /// <summary>
            /// Stored but never read: a pick here always takes a whole object, while RhinoCommon
            /// lets this setting pick single faces or edges.
            /// </summary>
            public bool SubObjectSelect { get; set; }

            public void SetCommandPrompt(string prompt) { CommandPrompt = prompt; }

            /// <summary>An object outside GeometryFilter is refused like a cancelled pick.</summary>
            public void Get()
            {
                // RhinoCommon's Get returns a GetResult; this one returns nothing, so callers must
                // read CommandResult.
                var picked = PickHandler?.Invoke(this);
                bool accepted = picked != null && !picked.IsDeleted
                    && (GeometryFilter == ObjectType.None || (picked.Geometry.ObjectType & GeometryFilter) != 0);
                _picked = accepted ? picked : null;
                _result = accepted ? Result.Success : Result.Cancel;
            }

            public Result CommandResult() => _result;

            /// <summary>
            /// The index is ignored and the one picked object comes back, whereas RhinoCommon
            /// returns the object at that index.
            /// </summary>
            public ObjRef Object(int index) => new ObjRef(RhinoDoc.ActiveDoc, _picked.Id);
        }
    }

    namespace UI
    {
        public static class RhinoEtoApp
        {
            /// <summary>There is no Rhino main window here.</summary>
            public static Eto.Forms.Window MainWindow => null;
        }
    }
}
