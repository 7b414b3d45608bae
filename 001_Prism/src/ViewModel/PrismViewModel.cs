/*
 * Binds the panel to the shared PrismLogic, AttributeCollection and LayerCollection singletons,
 * exposing their lists and wrapping user actions as commands. Each command is created on first
 * access, and where it has a condition, that condition reads one of the Enabled flags.
 * CheckButtonsState recomputes every flag from the current selections and the list size, then
 * raises CanExecuteChanged so the buttons refresh. The selection setters remember the last
 * non-null attribute and layer, which Add, Transfer and BackTransfer use as targets after the live
 * selection has been cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prism.Data;
using Rhino;
using Prism.View;
using System.Drawing;
using Rhino.DocObjects;
using System.Collections.ObjectModel;
using Rhino.Input.Custom;
using Prism.Utility;
using Prism.Properties;

namespace Prism.ViewModel
{
    public partial class PrismViewModel : ObservableObject
    {
        private AttributeListItem _selectedAttribute;
        /// <summary>
        /// Holds the most recent non-null attribute selection, or null after DeselectAttribute.
        /// </summary>
        private AttributeListItem _lastSelectedAttribute;
        private LayerListItem _selectedLayer;
        /// <summary>
        /// Holds the most recent non-null layer selection, or null after DeselectLayer.
        /// </summary>
        private LayerListItem _lastSelectedLayer;

        /// <summary>
        /// These flags back the CanExecute checks. Changing one does not refresh a button until its
        /// command raises CanExecuteChanged.
        /// </summary>
        private bool _backTransferEnabled;
        private bool _layerUpEnabled;
        private bool _layerDownEnabled;
        private bool _runEnabled;
        private bool _exportEnabled;
        private bool _transferEnabled;
        private bool _editEnabled;

        /// <summary>
        /// Each command is built lazily on first access through ??= and is then reused, so
        /// NotifyCanExecuteChanged reaches the same instance the UI is bound to.
        /// </summary>
        private RelayCommand _moveLayerUpCommand;
        private RelayCommand _transferCommand;
        private RelayCommand _moveLayerDownCommand;
        private RelayCommand _backTransferCommand;
        private RelayCommand _importCommand;
        private RelayCommand _exportCommand;
        private RelayCommand _colorLayerCommand;
        private RelayCommand _editCommand;
        private RelayCommand _addCommand;

        private AsyncRelayCommand _reloadCommand;
        private AsyncRelayCommand _runCommand;

        /// <summary>
        /// Shared logic singleton that performs the actual layer and object work.
        /// </summary>
        public PrismLogic Logic { get; } = PrismLogic.CurrentInstance;

        public PrismViewModel() { }

        /// <summary>
        /// Pass-throughs to the singletons, so every view model instance sees the same data.
        /// </summary>
        public Dictionary<string, AttributeListItem> AttributeDict => AttributeCollection.CurrentInstance.AttributeDict;

        public ObservableCollection<AttributeListItem> AttributeList => AttributeCollection.CurrentInstance.AttributeList;
        public ObservableCollection<LayerListItem> LayerList => LayerCollection.CurrentInstance.LayerList;



        // COMMANDS

        public AsyncRelayCommand RunCommand => _runCommand ??= new AsyncRelayCommand(
            Run, () => RunEnabled
        );

        /// <summary>
        /// Has no condition, so it can always run.
        /// </summary>
        public AsyncRelayCommand ReloadCommand => _reloadCommand ??= new AsyncRelayCommand(
            async () => await ReloadObjects()
        );

        public RelayCommand AddCommand => _addCommand ??= new RelayCommand(
            () => Add()
        );

        public RelayCommand EditCommand => _editCommand ??= new RelayCommand(
            () => Edit(), () => EditEnabled
        );

        public RelayCommand MoveLayerUpCommand => _moveLayerUpCommand ??= new RelayCommand(
            () => MoveLayerUp(), () => LayerUpEnabled
        );

        public RelayCommand MoveLayerDownCommand => _moveLayerDownCommand ??= new RelayCommand(
            () => MoveLayerDown(), () => LayerDownEnabled
        );

        public RelayCommand TransferCommand => _transferCommand ??= new RelayCommand(
            () => Transfer(), () => TransferEnabled
        );

        public RelayCommand BackTransferCommand => _backTransferCommand ??= new RelayCommand(
            () => BackTransfer(), () => BackTransferEnabled
        );

        public RelayCommand ImportCommand => _importCommand ??= new RelayCommand(
            () => Import()
        );

        public RelayCommand ExportCommand => _exportCommand ??= new RelayCommand(
            () => Export(), () => ExportEnabled
        );

        public RelayCommand ColorLayerCommand => _colorLayerCommand ??= new RelayCommand(
            () => ColorLayer()
        );




        // PROPERTIES

        public bool TransferEnabled { get => _transferEnabled; set => SetProperty(ref _transferEnabled, value); }
        /// <summary>
        /// Plain notifying flags; CheckButtonsState is what sets them together.
        /// </summary>
        public bool BackTransferEnabled { get => _backTransferEnabled; set => SetProperty(ref _backTransferEnabled, value); }
        public bool LayerUpEnabled { get => _layerUpEnabled; set => SetProperty(ref _layerUpEnabled, value); }
        public bool LayerDownEnabled { get => _layerDownEnabled; set => SetProperty(ref _layerDownEnabled, value); }
        public bool RunEnabled { get => _runEnabled; set => SetProperty(ref _runEnabled, value); }
        public bool ExportEnabled { get => _exportEnabled; set => SetProperty(ref _exportEnabled, value); }
        public bool EditEnabled { get => _editEnabled; set => SetProperty(ref _editEnabled, value); }
                                                                                                                
        public AttributeListItem SelectedAttribute { 
            get => _selectedAttribute; 
            set
            {
                // The old value is captured before SetProperty overwrites it, so
                // LastSelectedAttribute holds the latest selection and keeps it when the new value
                // is null.
                AttributeListItem before = _selectedAttribute;

                // SetProperty returns false when the value is unchanged, so selecting the same
                // item again skips both the last-selection update and the button refresh.
                if (SetProperty(ref _selectedAttribute, value))
                {
                    LastSelectedAttribute = value ?? before;

                    CheckButtonsState();
                }
                    
            }
        }

        public AttributeListItem LastSelectedAttribute
        {
            get => _lastSelectedAttribute;
            set => SetProperty(ref _lastSelectedAttribute, value);
        }

        public LayerListItem SelectedLayer { 
            
            get => _selectedLayer; 
            set 
            {
                // Same pattern as SelectedAttribute: the latest selection stays in
                // LastSelectedLayer, so Add and Transfer can still target a layer after the list
                // selection has been cleared.
                LayerListItem before = _selectedLayer;

                if (SetProperty(ref _selectedLayer, value))
                {
                    LastSelectedLayer = value ?? before;

                    CheckButtonsState();
                }
            }
        }
        public LayerListItem LastSelectedLayer
        {
            get => _lastSelectedLayer;
            set => SetProperty(ref _lastSelectedLayer, value);
        }



        // METHODS

        public async Task ReloadObjects()
        {
            // Aggregate List of Objects within Doc
            List<RhinoObject> AllObjects = GetAllRhinoObjects();

            // Load object with full list
            await Logic.LoadObjects(AllObjects);
        }

        /// <summary>
        /// The layers are taken before the objects move, so the layers they leave can be purged
        /// once they end up empty.
        /// </summary>
        public async Task Run()
        {
            // Run keeps the layers from before the parse because the purge is limited to these
            // layers.
            List<Layer> objectLayers = Logic.GetSelectedObjectsLayers();

            await Logic.ParseObjectsToLayers();

            // The purge runs only after the awaited parse has finished, and only if the logic's
            // PurgeLayers option is on.
            if (Logic.PurgeLayers)
                Logic.PurgeEmptyLayers(objectLayers);
        }

        private void Edit()
        {
            // Returns early even though EditEnabled already guards the button, so a direct call
            // with no selection does nothing.
            if (SelectedLayer == null) return;

            EditName EditDialog = new EditName(SelectedLayer);
            // Opens the dialog modally, and the dialog receives the selected layer item.
            EditDialog.ShowDialog();
        }

        private void Add()
        {
            // Preferrable to append if nothing or attribute is selected

            Logic.AddFreeLayerItem(LastSelectedLayer, "NewLayer");
            // Clears the attribute selection so that a later Transfer does not act on an attribute
            // picked before the new layer existed.
            DeselectAttribute();

            CheckButtonsState();
        }

        private void DeselectAttribute()
        {
            // The order matters: setting SelectedAttribute to null makes the setter copy the old
            // value into LastSelectedAttribute, so clearing LastSelectedAttribute must come second
            // or the old item would stay.
            SelectedAttribute = null;
            LastSelectedAttribute = null;
        }
        private void DeselectLayer()
        {
            // Same order as DeselectAttribute, for the same reason.
            SelectedLayer = null;
            LastSelectedLayer = null;
        }

        /// <summary>
        /// The target layer is LastSelectedLayer, which may be null if no layer has been selected
        /// since the last deselect.
        /// </summary>
        public void Transfer()
        {
            // Fetch selected attribute
            if (SelectedAttribute == null) return;

            // Transfer attribute item
            Logic.TransferItem(SelectedAttribute, LastSelectedLayer);

            // Deselect any
            DeselectAttribute();

            CheckButtonsState();
        }

        public void BackTransfer()
        {
            // Sends the selected layer back using LastSelectedAttribute, which may be null.
            if (SelectedLayer == null) return;

            // De-transfer attribute
            Logic.BackTransferItem(SelectedLayer, LastSelectedAttribute);

            // Deselect any
            DeselectLayer();

            CheckButtonsState();
        }

        private void MoveLayerUp()
        {
            // MUST SELECT SINGLE ROW
            Logic.MoveLayerItemUp(SelectedLayer);

            // The move changes the layer's position, so the up and down flags are recalculated
            // afterwards.
            CheckButtonsState();
        }

        private void MoveLayerDown()
        {
            // MUST SELECT SINGLE ROW
            Logic.MoveLayerItemDown(SelectedLayer);

            CheckButtonsState();
        }

        private void ColorLayer()
        {
            if (SelectedLayer == null) return;

            // Color is a struct, so the dialog edits a local copy by ref, and that copy is then
            // assigned back to the layer item.
            System.Drawing.Color color = SelectedLayer.Color;
            Rhino.UI.Dialogs.ShowColorDialog(ref color);
            SelectedLayer.Color = color;
        }



        public void CheckButtonsState()
        {
            if(SelectedLayer == null)
            {
                LayerUpEnabled = false;
                LayerDownEnabled = false;
                EditEnabled = false;
            }
            else
            {
                // With 3 layers, Index 0 disables Up and enables Down, and Index 2 disables Down
                // because 2 < 2 is false.
                LayerUpEnabled = SelectedLayer.Index > 0;
                LayerDownEnabled = SelectedLayer.Index < LayerList.Count - 1;
                EditEnabled = true;
            }


            // Transfer
            TransferEnabled = SelectedAttribute != null;

            // Transfer Back
            BackTransferEnabled = SelectedLayer != null;


            // RUN
            RunEnabled = LayerList.Count > 0;

            // EXPORT
            ExportEnabled = LayerList.Count > 0;

            // Update the command so the UI refreshes
            RunCommand.NotifyCanExecuteChanged();
            // Raised after all flags are set, so each CanExecute check reads the new values.
            ExportCommand.NotifyCanExecuteChanged();

            TransferCommand.NotifyCanExecuteChanged();
            BackTransferCommand.NotifyCanExecuteChanged();
            MoveLayerUpCommand.NotifyCanExecuteChanged();
            MoveLayerDownCommand.NotifyCanExecuteChanged();
            EditCommand.NotifyCanExecuteChanged();
        }

        private void Import()
        {
            try
            {
                // Any exception is only printed to the Rhino command line, and the button states
                // are refreshed either way.
                XmlIO.ReadFromFile(Logic);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(e.Message);
            }

            CheckButtonsState();
        }

        private void Export()
        {
            try
            {
                // Write failures are reported the same way as import failures.
                XmlIO.WriteFile(Logic, LayerList);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(e.Message);
            }
        }


        #region util

        private List<RhinoObject> GetAllRhinoObjects()
        {
            // Includes locked and hidden objects but skips lights, grips and deleted objects.
            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                IncludeLights = false,
                IncludeGrips = false,
                DeletedObjects = false,
                ActiveObjects = true,
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true
            };

            // Reads from whichever document is active when the method is called.
            return RhinoDoc.ActiveDoc.Objects.GetObjectList(settings).ToList();
        }

        /// <summary>
        /// Asks the user to pick objects in the viewport and returns them as RhinoObjects.
        /// </summary>
        private List<RhinoObject> GetRhinoObjects()
        {
            List<RhinoObject> rhObjects = new List<RhinoObject>();

            // Select Rhino Object
            GetObject go = new GetObject();

            go.GeometryFilter = Rhino.DocObjects.ObjectType.AnyObject;

            go.SetCommandPrompt(Localization.SELECT_OBJECTS);

            // Requires at least one pick; any result other than a picked object, such as a cancel,
            // returns the empty list.
            if (go.GetMultiple(1, Int32.MaxValue) != Rhino.Input.GetResult.Object) return rhObjects;

            // Maps each picked reference to its underlying document object.
            return go.Objects().Select(o => o.Object()).ToList();
        }

        #endregion

    }
}
