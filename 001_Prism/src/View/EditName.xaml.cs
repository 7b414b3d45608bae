using System.Windows;
using Prism.Data;
using Prism.Properties;

namespace Prism.View;

/// <summary>
/// Renames a layer list entry; a name whose braced attributes are not all known is refused.
/// </summary>
public partial class EditName : Window
{
    private readonly LayerListItem _layerListItem;

    public EditName(LayerListItem layerListItem)
    {
        InitializeComponent();
        _layerListItem = layerListItem;
        NameBox.Text = layerListItem.Name;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // The dialog stays open until the name is valid or the edit is cancelled.
        if (!LayerListItem.ValidateCandidateName(NameBox.Text, out var misspelledAttributes))
        {
            MessageBox.Show(Localization.UNRECOGNIZED_ATTRIBUTES + string.Join(", ", misspelledAttributes));
            return;
        }

        _layerListItem.Name = NameBox.Text;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
