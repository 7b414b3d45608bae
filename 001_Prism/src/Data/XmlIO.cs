using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Prism.Data;

internal static class XmlIO {
    /// <summary>
    /// Exports a selection of layers to an XML file.
    /// </summary>
    public static void WriteFile(PrismLogic logic,ObservableCollection<LayerListItem> layerList) {
        var fileName = "";
        var saveFileDialog = new Rhino.UI.SaveFileDialog() {
            Filter = "*.xml",
            InitialDirectory = logic.CachedExportDirectory
        };
        if (saveFileDialog.ShowSaveDialog()) {
            fileName = saveFileDialog.FileName;
        }

        // A cancelled dialog leaves the name empty, which ends the export with no file written.
        if (string.IsNullOrEmpty(fileName)) {
            return;
        }
        // Appends the extension when the typed name lacks one, so "layers" is saved as
        // "layers.xml"; the check ignores case.
        if (!fileName.ToLower().EndsWith(".xml")) {
            fileName += ".xml";
        }

        // Remembered before writing, so the next export opens in this folder even if serialization
        // then throws.
        logic.CachedExportDirectory = System.IO.Path.GetDirectoryName(fileName);
        // Colours are stored as HTML strings, e.g. red becomes "Red" and an arbitrary RGB colour
        // becomes "#1E90FF".
        var target = new DataContract() {
            Layers = layerList.Select(l => new ItemContract() {
                Name = l.Name, Color = ColorTranslator.ToHtml(l.Color)
            }).ToArray()
        };
        var serializer = new XmlSerializer(typeof(DataContract));
        using (var writer = XmlWriter.Create(fileName)) {
            serializer.Serialize(writer, target);
        }
    }

    /// <summary>
    /// Imports a selection of layers from an XML file.
    /// </summary>
    public static void ReadFromFile(PrismLogic logic) {
        var fileName = "";
        var selectFileDialog = new Rhino.UI.OpenFileDialog() {
            Filter = $"{Properties.Localization.PRISM_LAYER_LIST_FILES}|*.xml", MultiSelect = false,
            InitialDirectory = logic.CachedImportDirectory
        };
        if (selectFileDialog.ShowOpenDialog()) {
            fileName = selectFileDialog.FileName;
        }

        if (string.IsNullOrEmpty(fileName)) {
            return;
        }
        // A chosen file that exists is read under its own name, whatever its extension.
        if (!fileName.ToLower().EndsWith(".xml") && !System.IO.File.Exists(fileName)) {
            fileName += ".xml";
        }

        logic.CachedImportDirectory = System.IO.Path.GetDirectoryName(fileName);
        var serializer = new XmlSerializer(typeof(DataContract));
        using (var reader = XmlReader.Create(fileName)) {
            var result = (DataContract)serializer.Deserialize(reader);
            // The current list is cleared only after every item is read, so a malformed file, a
            // bad colour or a missing layer list leaves it untouched.
            var layerItemList = result.Layers.Select(l =>
                new LayerListItem(l.Name, ColorTranslator.FromHtml(l.Color))).ToList();
            logic.LayerList.Clear();
            foreach (var layerItem in layerItemList) {
                logic.LayerList.Add(layerItem);
            }
            // Runs once after all items are added rather than per item.
            logic.RenderLayerItems();
        }
    }
}
