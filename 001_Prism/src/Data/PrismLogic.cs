/*
 * Sorts Rhino objects into document layers whose paths are built from the layer-list templates. A
 * singleton subscribes to Rhino selection events, keeps a snapshot of the selected objects, and
 * refreshes per-attribute and per-layer counts through its ProgressManager. ParseObjectsToLayers
 * resolves the last layer item's template chain for each selected object and buffers objects and
 * colors by resolved path. It then creates the layers, reassigns the objects and applies the
 * colors within a single undo record. The remaining public methods reorder the layer list, refresh
 * its indents, and purge empty layers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using CommunityToolkit.Mvvm.ComponentModel;
using Prism.Utility;
using Helpers = Prism.Utility.Helpers;
using Prism.Properties;

namespace Prism.Data;

public class PrismLogic : ObservableObject
{
    /// <summary>
    /// One instance serves every stage, so the bound progress bar shows whichever stage is
    /// currently running.
    /// </summary>
    public ProgressManager ProgressManager { get; } = new ();

    private bool _purgeLayers;
    /// <summary>
    /// Snapshot of the document selection, replaced on each selection event; parsing works only on
    /// these objects.
    /// </summary>
    private List<RhinoObject> _selectedObjects = new ();

    /// <summary>
    /// Reentrancy flag: a selection event that arrives while one is being processed is dropped, not
    /// queued.
    /// </summary>
    private bool _selectionInProgress;

    /// <summary>
    /// Keyed by the resolved full layer path, with every object that resolved to that path; filled
    /// per object and reset after each parse.
    /// </summary>
    private Dictionary<string, List<RhinoObject>> _layerObjectDictionary = new ();
    /// <summary>
    /// Maps each resolved path prefix to the color of the layer item at the same depth.
    /// </summary>
    private Dictionary<string, Color> _layerColorDictionary = new ();

    /// <summary>
    /// Being private, the constructor runs only for CurrentInstance, so the Rhino handlers are
    /// attached once.
    /// </summary>
    private PrismLogic()
    {
        // Initialise cached directories
        CachedImportDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        CachedExportDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        // Registering an event for alteration of user selection
        RegisterSelectedObjectsChangedEvent();

        // Initialising selected objects
        _selectedObjects = GetSelectedObjects().ToList();
    }

    /// <summary>
    /// First access runs the constructor, which reads the active document's selection.
    /// </summary>
    public static PrismLogic CurrentInstance { get; } = new ();

    public Dictionary<string, AttributeListItem> AttributeDict => AttributeCollection.CurrentInstance.AttributeDict;
    public ObservableCollection<AttributeListItem> AttributeList => AttributeCollection.CurrentInstance.AttributeList;
    public ObservableCollection<LayerListItem> LayerList => LayerCollection.CurrentInstance.LayerList;

    public bool PurgeLayers { get => _purgeLayers; set => SetProperty(ref _purgeLayers, value); }

    public string CachedImportDirectory { get; set; }

    public string CachedExportDirectory { get; set; }

    private void RegisterSelectedObjectsChangedEvent()
    {
        // Each handler is an async lambda on a void event, so Rhino does not wait for the progress
        // work to finish.
        RhinoDoc.SelectObjects += async (sender, e) => await OnSelectedObjectsChanged(sender, e);
        RhinoDoc.DeselectObjects += async (sender, e) => await OnSelectedObjectsChanged(sender, e);
        RhinoDoc.DeselectAllObjects += async (sender, e) => await OnObjectsDeselected(sender, e);
    }

    // Load the objects to sort (only those referred by the given data file)
    public async Task LoadObjects(List<RhinoObject> rhinoObjects)
    {
        // Clearing happens before the empty check, so an empty list still leaves no stale
        // attributes or cache entries.
        Cache.ResetCache();
        AttributeDict.Clear();

        if (rhinoObjects.Count == 0)
            return;

        // Sorting runs only after every object's attributes have been added.
        await ProgressManager.ProgressWorkAsync(rhinoObjects, FindAllAttributes);
        await ProgressManager.ProgressWorkAsync(AttributeCollection.CurrentInstance.Sort);
    }

    private void FindAllAttributes(RhinoObject rhinoObject)
    {
        foreach (var defaultAttributeName in AttributeCollection.CurrentInstance.DefaultAttributeNames)
        {
            // The name is dressed before resolution, because GetObjectAttributeValueByName only
            // substitutes tokens written in braces.
            string defaultAttributeValue = GetObjectAttributeValueByName(rhinoObject, AttributeListItem.DressAttribute(defaultAttributeName));

            _ = AttributeCollection.CurrentInstance.AddAttributeListItem(defaultAttributeName,
                defaultAttributeValue,
                rhinoObject.Id);
        }

        // User-string keys are handled like the default names, so each object adds one entry per
        // default name plus one per user-string key.
        foreach (var attributeKey in rhinoObject.Attributes.GetUserStrings().AllKeys)
        {
            string attributeValue = GetObjectAttributeValueByName(rhinoObject, AttributeListItem.DressAttribute(attributeKey));

            _ = AttributeCollection.CurrentInstance.AddAttributeListItem(attributeKey,
                attributeValue, rhinoObject.Id);
        }
    }

    public async Task OnSelectedObjectsChanged(object sender, RhinoObjectSelectionEventArgs e)
    {
        if (_selectionInProgress) return;

        _selectionInProgress = true;
        // Selected values are rebuilt from scratch on every change, not adjusted incrementally.
        foreach (var attributeListItem in AttributeList) attributeListItem.SelectedValues.Clear();
        // The event holds only the objects whose state changed, so the document's selection is read.
        _selectedObjects = GetSelectedObjects().ToList();

        // Attribute counts are updated first, because ComputeItemsToBeProcessed reads the
        // resulting SelectedValueCount.
        await ProgressManager.ProgressWorkAsync(_selectedObjects, UpdateAttributeCount);
        await ProgressManager.ProgressWorkAsync(LayerList, ComputeItemsToBeProcessed);
        _selectionInProgress = false;
    }

    public async Task OnObjectsDeselected(object sender, RhinoDeselectAllObjectsEventArgs e)
    {
        if (_selectionInProgress) return;

        _selectionInProgress = true;
        foreach (var attributeListItem in AttributeList) attributeListItem.SelectedValues.Clear();

        // ProgressWorkAsync returns at once for an empty list, so here only the clearing and the
        // layer recount take effect.
        var objects = new List<RhinoObject>();
        _selectedObjects = objects;
        await ProgressManager.ProgressWorkAsync(objects, UpdateAttributeCount);
        await ProgressManager.ProgressWorkAsync(LayerList, ComputeItemsToBeProcessed);
        _selectionInProgress = false;
    }

    private void UpdateAttributeCount(RhinoObject rhinoObject)
    {
        foreach (var defaultAttributeName in AttributeCollection.CurrentInstance.DefaultAttributeNames)
        {
            // Values are read from Cache by object Id and attribute name, not recomputed from the
            // object.
            var attributeValue = Cache.GetFromCache(rhinoObject.Id, defaultAttributeName);
            AttributeCollection.CurrentInstance.UpdateSelectedAttributeItemCount(defaultAttributeName, attributeValue);
        }

        foreach (var attributeKey in rhinoObject.Attributes.GetUserStrings().AllKeys)
        {
            var attributeValue = Cache.GetFromCache(rhinoObject.Id, attributeKey);
            AttributeCollection.CurrentInstance.UpdateSelectedAttributeItemCount(attributeKey, attributeValue);
        }
    }

    private void ComputeItemsToBeProcessed(LayerListItem layer)
    {
        // Only the first token counts; "{A}_{B}" uses A. A layer with no token, or with an unknown
        // one, keeps its previous amount.
        string layerAttributeName = LayerListItem.IsolateAttributes(layer.Name).FirstOrDefault();
        if (layerAttributeName == null || !AttributeDict.TryGetValue(layerAttributeName, out var attribute))
            return;
        layer.ToBeProcessedAmount = attribute.SelectedValueCount;
    }

    // User Functions
    public void AddFreeLayerItem(LayerListItem parentItem = null, string itemName = "NewLayer")
    {
        // A null parent appends at the end; otherwise InsertLayerListItem places the new item
        // relative to the parent.
        if (parentItem == null)
            LayerCollection.CurrentInstance.AppendLayerListItem(itemName);
        else
            LayerCollection.CurrentInstance.InsertLayerListItem(new LayerListItem(itemName), parentItem);

        // Indents depend on list positions, so they are refreshed after every list edit.
        RenderLayerItems();
    }

    public void TransferItem(AttributeListItem attributeListItem, LayerListItem layerListItem = null)
    {
        if (attributeListItem == null) return;
        // Without a target layer, the dressed attribute name is appended; with one, a new item is
        // built from the attribute and inserted there.
        if (layerListItem == null)
            LayerCollection.CurrentInstance.AppendLayerListItem(attributeListItem.DressAttribute());
        else
            LayerCollection.CurrentInstance.InsertLayerListItem(new LayerListItem(attributeListItem), layerListItem);

        RenderLayerItems();
    }

    public void ChangeLayerItemRelation(LayerListItem currentItem, LayerListItem targetItem)
    {
        // Moving an item onto itself does nothing; a null target means moving to the end.
        if (currentItem == targetItem) return;

        // Shift down, or shift up if otherwise
        var oldIndex = currentItem.Index;
        // newIndex is the slot just after the target; for example, moving index 1 after a target
        // at 3 gives newIndex 4, and Move(1, 3) then lands it right after the target.
        var newIndex = targetItem != null ? targetItem.Index + 1 : LayerList.Count;

        // Move cannot take Count as a destination, so moving to the end, including after the last
        // item, is done by remove and add.
        if (newIndex == LayerList.Count)
        {
            var item = LayerList[oldIndex];
            LayerList.RemoveAt(oldIndex);
            LayerList.Add(item);
        }
        else
            // Move takes the item out first, so a target below it has already shifted up by one.
            LayerList.Move(oldIndex, oldIndex < newIndex ? newIndex - 1 : newIndex);

        RenderLayerItems();
    }

    public void BackTransferItem(LayerListItem layerListItem, AttributeListItem attributeListItem = null)
    {
        // A null layer item does nothing; only the layer item is removed from the collection.
        if (layerListItem == null) return;

        LayerCollection.CurrentInstance.RemoveLayerListItem(layerListItem);
        RenderLayerItems();
    }

    public void MoveLayerItemUp(LayerListItem selectedLayerListItem)
    {
        var oldIndex = LayerList.IndexOf(selectedLayerListItem);
        // The first item stays put, but indents are still refreshed.
        if (oldIndex > 0) LayerList.Move(oldIndex, oldIndex - 1);

        RenderLayerItems();
    }

    public void MoveLayerItemDown(LayerListItem selectedLayerListItem)
    {
        var oldIndex = LayerList.IndexOf(selectedLayerListItem);
        // The last item stays put; the other items move one slot down.
        if (oldIndex < LayerList.Count - 1) LayerList.Move(oldIndex, oldIndex + 1);

        RenderLayerItems();
    }

    /// <summary>
    /// Given the full path of a layer, layer along with its parent layers will be created if doesn't exist. 
    /// Return the child layer of given full path 
    /// </summary>
    /// <param name="layerFullPath">Full path of the layer from the root layer. ex: layer1::layer2::layer3</param>
    /// <param name="color">Wanted color of the layer (Assigns the color just for the child layer of the layerFullPath)</param>
    /// <returns>It returns selected layer</returns>
    /// <exception cref="InvalidDataException">Exception for failing to create layer</exception>
    private Layer CreateLayer(string layerFullPath, Color color)
    {
        // StringSplitOptions.None keeps empty segments, so every separator produces a path level.
        var subLayerNames = layerFullPath.Split(new[] {Helpers.NamePathSeparator}, StringSplitOptions.None);

        Layer parentLayer = null;
        Layer newLayer = null;
        var travelLayerPathSegments = new List<string>();

        // For "A::B::C" with only A present: A is found, B is created under A, then C is created
        // under B; every segment created here gets the given color.
        foreach (var subLayerName in subLayerNames)
        {
            travelLayerPathSegments.Add(subLayerName);
            // Lookup is by cumulative path, so layers with the same name under different parents
            // stay distinct.
            int layerTableIndex =
                RhinoDoc.ActiveDoc.Layers.FindByFullPath(string.Join(Helpers.NamePathSeparator, travelLayerPathSegments), -1);

            if (layerTableIndex < 0)
            {
                parentLayer = newLayer;
                var layer = new Layer {Color = color, Name = subLayerName, ParentLayerId = parentLayer == null ? Guid.Empty : parentLayer.Id};

                int newIndex = RhinoDoc.ActiveDoc.Layers.Add(layer);

                // A failed Add escapes as an exception through ProgressWorkAsync to the finally
                // block in ParseObjectsToLayers.
                if (newIndex == -1) throw new InvalidDataException(layerFullPath + " layer cannot be created.");

                newLayer = RhinoDoc.ActiveDoc.Layers.FindIndex(newIndex);
            }
            else
            {
                newLayer = RhinoDoc.ActiveDoc.Layers.FindIndex(layerTableIndex);
            }
        }

        return newLayer;
    }

    public async Task ParseObjectsToLayers()
    {
        if (LayerList.Count == 0)
        {
            // With no layer templates there is no path to build, so parsing stops here.
            MessageBox.Show(Localization.NO_LAYERS_GIVEN);
            return;
        }

        if (_selectedObjects.Count == 0)
        {
            // Parsing only ever processes the selected objects.
            MessageBox.Show(Localization.NO_OBJECTS_SELECTED_ONLY_SELECTED_OBJECTS_WILL_BE_PROCESSED);
            return;
        }

        // All layer and object changes are grouped into one undo step, and redraw is suspended
        // while objects are moved.
        uint undoRecord = RhinoDoc.ActiveDoc.BeginUndoRecord(Localization.CHANGE_OBJECT_LAYERS);
        RhinoDoc.ActiveDoc.Views.RedrawEnabled = false;
        try
        {
            // Copied so the loop works on the selection as it was when parsing began, even if an
            // event replaces the snapshot.
            var selectedObjects = new List<RhinoObject>(_selectedObjects);

            await ProgressManager.ProgressWorkAsync(selectedObjects, ParseObjectToLayerItem);
            // Paths are processed in the order given by NaturalSortComparer, which sets the order
            // in which layers are created.
            var layerDictEntries = _layerObjectDictionary.OrderBy(x => x.Key, new NaturalSortComparer()).ToList();
            await ProgressManager.ProgressWorkAsync(layerDictEntries, ProcessObjectLayers);
            var colorDictEntries = _layerColorDictionary.ToList();
            // Colors are applied only after the layers exist, because ProcessLayerColors looks
            // layers up and never creates them.
            await ProgressManager.ProgressWorkAsync(colorDictEntries, ProcessLayerColors);
        }
        finally
        {
            // Redraw and the undo record are restored even when a layer cannot be created.
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
            // Resetting the object buffer lets the next parse start without the previous run's
            // objects.
            _layerObjectDictionary = new Dictionary<string, List<RhinoObject>>();

            RhinoDoc.ActiveDoc.EndUndoRecord(undoRecord);
        }
    }

    private void ProcessObjectLayers(KeyValuePair<string, List<RhinoObject>> entry)
    {
        string layerName = entry.Key;
        // Missing layers are created black; their colors come later from ProcessLayerColors.
        Layer parentLayer = CreateLayer(layerName, Color.Black);
        foreach (RhinoObject rhinoObject in entry.Value)
        {
            // CommitChanges writes the new layer index of each object back to the document.
            rhinoObject.Attributes.LayerIndex = parentLayer.Index;
            rhinoObject.CommitChanges();
        }
    }

    private void ProcessLayerColors(KeyValuePair<string, Color> entry)
    {
        string layerName = entry.Key;
        // The path is looked up, not created, so only layers that already exist are recolored.
        int parentLayerIndex = RhinoDoc.ActiveDoc.Layers.FindByFullPath(layerName, -1);
        Layer parentLayer = RhinoDoc.ActiveDoc.Layers.FindIndex(parentLayerIndex);

        if (parentLayer != null)
        {
            parentLayer.Color = entry.Value;
        }
    }

    public List<Layer> GetSelectedObjectsLayers(bool includeAllParents = true)
    {
        var layerTable = RhinoDoc.ActiveDoc.Layers;
        // Distinct keeps one entry per layer, however many selected objects sit on it.
        var layers = _selectedObjects.Select(o => layerTable[o.Attributes.LayerIndex]).Distinct().ToList();

        if (includeAllParents)
        {
            var allLayers = new List<Layer>();
            foreach (var layer in layers)
            {
                // Each prefix of the full path is looked up, so "A::B" adds both A and A::B.
                var fullPath = layer.FullPath.Split(new[] {Helpers.NamePathSeparator}, StringSplitOptions.None);
                var paths = new List<string>();
                foreach (var path in fullPath)
                {
                    paths.Add(path);
                    var travelPath = string.Join(Helpers.NamePathSeparator, paths);
                    var index = layerTable.FindByFullPath(travelPath, -1);
                    if (index != -1) allLayers.Add(layerTable[index]);
                }
            }

            // Selected layers that share ancestors produce duplicates, which are removed here.
            layers = allLayers.Distinct().ToList();
        }

        return layers;
    }

    public void PurgeEmptyLayers(List<Layer> layerPool = null)
    {
        // Without a pool, every layer in the table is a candidate.
        if (layerPool == null) layerPool = RhinoDoc.ActiveDoc.Layers.ToList();
        foreach (var layer in layerPool)
        {
            if (layer.IsDeleted) continue;
            // Only top-level layers start a purge; PurgeLayer reaches the children by recursion.
            if (Layer.GetParentName(layer) != string.Empty) continue;
            PurgeLayer(layer, layerPool);
        }
    }

    /// <summary>
    /// Returns the number of objects in the layer's subtree, deleting empty layers bottom-up after
    /// their children have been handled.
    /// </summary>
    public int PurgeLayer(Layer layer, List<Layer> layerPool = null)
    {
        var objCount = RhinoDoc.ActiveDoc.Objects.FindByLayer(layer).Count();
        var childLayers = layer.GetChildren();
        if (childLayers != null)
            foreach (var childLayer in childLayers)
                objCount += PurgeLayer(childLayer, layerPool);

        // A layer whose subtree holds objects is kept, and its count propagates to the parent.
        if (objCount != 0) return objCount;
        {
            // The current layer is never deleted; a message is written to the command line
            // instead.
            if (RhinoDoc.ActiveDoc.Layers.CurrentLayer == layer)
            {
                RhinoApp.WriteLine(Localization.CANT_PURGE_CURRENT_LAYER);
                return 0;
            }

            if (layerPool != null)
            {
                if (layerPool.Contains(layer))
                    _ = RhinoDoc.ActiveDoc.Layers.Delete(layer);
                else objCount++;
            }
            else
                _ = RhinoDoc.ActiveDoc.Layers.Delete(layer);
        }
        return objCount;
    }

    /// <summary>
    /// Resolves a template by replacing each {token} with the object's value: name, color, type, or
    /// a user string. For example, with user string Floor="2", "L{Floor}" becomes "L2".
    /// </summary>
    private string GetObjectAttributeValueByName(RhinoObject rhinoObject, string layerAttributeName)
    {
        var attributes = rhinoObject.Attributes.GetUserStrings();

        // Clean name parser
        var attributePool = new Dictionary<string, string>();
        foreach (var attributeLabel in LayerListItem.IsolateAttributes(layerAttributeName))
        {
            // Each token starts undefined, so a missing one never takes the previous token's value.
            var attributeValue = Localization.UNDEFINED + " [" + layerAttributeName + "]"; // a little intricate :)
            // Special case for object name, which is not in the user strings
            if (attributeLabel == Localization.OBJECT_NAME)
                attributeValue = rhinoObject.Attributes.Name;
            // Special case for object color, which is not in the user strings
            else if (attributeLabel == Localization.OBJECT_COLOR)
            {
                if (rhinoObject.Attributes.ColorSource == ObjectColorSource.ColorFromLayer)
                {
                    // When the color comes from the layer, the value is taken from the object's
                    // layer.
                    var layer = RhinoDoc.ActiveDoc.Layers[rhinoObject.Attributes.LayerIndex];
                    attributeValue = layer.Color.ToString();
                }
                else
                    attributeValue = rhinoObject.Attributes.ObjectColor.ToString();
            }
            else if (attributeLabel == Localization.OBJECT_TYPE)
            {
                attributeValue = rhinoObject.ObjectType.ToString();
            }
            else if (Array.IndexOf(attributes.AllKeys, attributeLabel) > -1)
                attributeValue = attributes.Get(attributeLabel);

            attributePool[attributeLabel] = attributeValue;
        }

        // Replacing attribute substitutes with their values
        var attributeBuilder = layerAttributeName;
        // String.Replace substitutes every occurrence of each token.
        foreach (var key in attributePool.Keys)
            attributeBuilder = attributeBuilder.Replace("{" + key + "}", attributePool[key]);

        return attributeBuilder;
    }

    private void ParseObjectToLayerItem(RhinoObject rhinoObject)
    {
        // Only the last item's chain defines the path; the empty-list check in
        // ParseObjectsToLayers runs before this.
        LayerListItem layerListItem = LayerList.Last();
        List<string> layerPathValue = new List<string>();
        foreach (var layerName in layerListItem.GetLayerNames())
        {
            string attributeValue = GetObjectAttributeValueByName(rhinoObject, layerName);
            layerPathValue.Add(attributeValue);
        }

        // For example, items "{A}" and "{B}" with A=x and B=y give "x" and "y" joined by
        // NamePathSeparator.
        string flatLayerPathValue = string.Join(Helpers.NamePathSeparator, layerPathValue);
        
        // Buffer the color for the exact Layer path name
        string currentLayerPath = layerPathValue[0];
        // Each path prefix gets the color of the layer item at the same depth; later objects with
        // the same prefix overwrite it with that same color.
        _layerColorDictionary[currentLayerPath] = LayerList[0].Color;
        
        for (int i = 1; i < layerPathValue.Count; i++)
        {
            currentLayerPath = currentLayerPath + Helpers.NamePathSeparator + layerPathValue[i];
            _layerColorDictionary[currentLayerPath] = LayerList[i].Color;
        }
        
        // Buffer the layer path name along with the object for future processing
        if (!_layerObjectDictionary.ContainsKey(flatLayerPathValue))
            _layerObjectDictionary[flatLayerPathValue] = new List<RhinoObject>();

        _layerObjectDictionary[flatLayerPathValue].Add(rhinoObject);
    }

    // UI
    internal void RenderLayerItems() // On the fly indents
    {
        // Every item is re-notified, because one move changes the indices of all the items between
        // the two positions.
        foreach (var layerItem in LayerList) layerItem.ReIndent();
    }

    private IList<RhinoObject> GetSelectedObjects()
    {
        // The filter limits the search to objects that are selected in the active document.
        var settings = new ObjectEnumeratorSettings {SelectedObjectsFilter = true};
        return RhinoDoc.ActiveDoc.Objects.FindByFilter(settings);
    }
}
