// Plain stand-in for RhinoCommon's document objects and tables (see Rhino.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects
{
    public abstract class ModelComponent
    {
        public static string NamePathSeparator => "::";
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
    }

    public enum ObjectType : uint
    {
        None = 0,
        AnyObject = 0xFFFFFFFF,
    }

    public class ObjectAttributes
    {
        private readonly NameValueCollection _userStrings = new NameValueCollection();

        public string Name { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
        public int LayerIndex { get; set; }

        /// <summary>
        /// No member fills the collection, so this stub always returns a copy of an empty one,
        /// whereas RhinoCommon returns the object's stored user strings.
        /// </summary>
        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);
    }

    public class RhinoObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; } = new ObjectAttributes();
        public ObjectType ObjectType { get; } = ObjectType.None;

        /// <summary>
        /// Nothing is written back in this stub, and the call always reports success, whereas
        /// RhinoCommon commits the changed attributes to the document and can return false.
        /// </summary>
        public bool CommitChanges() => true;
    }

    /// <summary>Nothing is picked in this stand-in, so no reference to an object is ever made.</summary>
    public class ObjRef
    {
        private ObjRef()
        {
        }

        public RhinoObject Object() => null;
    }

    public class Layer : ModelComponent
    {
        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
        public Color Color { get; set; }
        public Guid ParentLayerId { get; set; }
        public bool IsDeleted { get; internal set; }

        public string FullPath
        {
            get
            {
                var parent = RhinoDoc.ActiveDoc.Layers.FirstOrDefault(l => l.Id == ParentLayerId && ParentLayerId != Guid.Empty);
                return parent == null ? Name : parent.FullPath + NamePathSeparator + Name;
            }
        }

        public static string GetParentName(Layer layer)
        {
            var fullPath = layer.FullPath;
            var end = fullPath.LastIndexOf(NamePathSeparator, StringComparison.Ordinal);
            return end < 0 ? string.Empty : fullPath.Substring(0, end);
        }

        /// <summary>The child layers, or null when there are none.</summary>
        public Layer[] GetChildren()
        {
            var children = RhinoDoc.ActiveDoc.Layers.Where(l => !l.IsDeleted && l.ParentLayerId == Id).ToArray();
            return children.Length == 0 ? null : children;
        }
    }

    public class ObjectEnumeratorSettings
    {
        public bool SelectedObjectsFilter { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool DeletedObjects { get; set; }
        public bool ActiveObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; } = true;
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        public RhinoObject[] RhinoObjects { get; } = new RhinoObject[0];
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's layers; a new document holds one current layer, "Default".</summary>
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable()
        {
            Add(new Layer { Name = "Default", Color = Color.Black });
            CurrentLayer = _layers[0];
        }

        public Layer CurrentLayer { get; }

        public Layer this[int index] => _layers[index];

        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            _layers.FirstOrDefault(l => !l.IsDeleted && l.FullPath == layerPath)?.Index ?? notFoundReturnValue;

        /// <summary>Adds a copy of the layer; -1 when it has no name.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name))
                return -1;
            _layers.Add(new Layer
            {
                Id = Guid.NewGuid(), Index = _layers.Count, Name = layer.Name, Color = layer.Color, ParentLayerId = layer.ParentLayerId,
            });
            return _layers.Count - 1;
        }

        public bool Delete(Layer layer)
        {
            if (layer == CurrentLayer || layer.IsDeleted)
                return false;
            layer.IsDeleted = true;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's objects; nothing in this stand-in adds any.</summary>
    public class ObjectTable
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable()
        {
        }

        public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        /// <summary>
        /// The settings are ignored here, unlike RhinoCommon, which filters the objects by them;
        /// FindByFilter below ignores them the same way.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.ToArray();

        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings settings) => _objects.ToArray();
    }

    public class ViewTable
    {
        /// <summary>
        /// The flag is only stored in this stub, whereas setting it in RhinoCommon suspends or
        /// resumes view redraws.
        /// </summary>
        public bool RedrawEnabled { get; set; } = true;
    }
}
