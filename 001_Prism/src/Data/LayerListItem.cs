/*
 * Represents one entry of the ordered layer list, whose name may hold {token} placeholders that
 * stand for object attributes. Change notifications keep the dependent values current: display
 * name, brush and recognized attributes. Index and Indent are read live from the shared
 * LayerCollection list, so an item's nesting depth is its list position. GetLayerNames builds the
 * item's layer path by walking from the item back to index 0. Indent has no backing field, so
 * ReIndent must be called after the list is reordered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Prism.Properties;
using Color = System.Drawing.Color;

namespace Prism.Data;

public class LayerListItem : ObservableObject
{
    /// <summary>
    /// Non-greedy match of each {...} token, with group 1 holding the text between the braces; for
    /// example "{A}_{B}" yields "A" and "B".
    /// </summary>
    private static readonly Regex
        LayerRegex = new (@"\{(.+?)\}", RegexOptions.Compiled);

    private string _name;
    private Color _color;
    private int _toBeProcessedAmount;

    public static string DEFAULT_SEPARATOR = " ";

    public LayerListItem(AttributeListItem attribute)
    {
        Name = attribute.DressAttribute();
        Color = Color.Black; // Default color
    }

    public LayerListItem(AttributeListItem attribute, Color color)
    {
        Name = attribute.DressAttribute();
        Color = color;
    }

    public LayerListItem(string name)
    {
        Name = name;
        Color = Color.Black; // Default color
    }

    public LayerListItem(string name, Color color)
    {
        Name = name;
        Color = color;
    }

    public string Name
    {
        get => _name;
        set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications are raised only on a real change.
            if (!SetProperty(ref _name, value)) return;
            OnPropertyChanged(nameof(RecognizedAttributes));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public string DisplayName => $"{Name} ({ToBeProcessedAmount})";

    public Color Color
    {
        get => _color;
        set
        {
            if (!SetProperty(ref _color, value)) return;
            OnPropertyChanged(nameof(ColorBrush));
        }
    }

    public SolidColorBrush ColorBrush
    {
        get
        {
            Color color = Color;
            // Converts the System.Drawing color to a WPF brush, keeping alpha, and builds a new
            // brush on every read.
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        }
    }

    // Computed Properties

    public int
        Index => LayerCollection.CurrentInstance.LayerList.IndexOf(this); // Computed on the fly for reliability

    /// <summary>
    /// Two spaces per level of depth; for example, index 3 gives six spaces.
    /// </summary>
    public string Indent => new (' ', Index * 2); // Computed on the fly

    public int ToBeProcessedAmount
    {
        get => _toBeProcessedAmount;
        set
        {
            // Unlike Name, DisplayName is notified even when the amount did not change.
            SetProperty(ref _toBeProcessedAmount, value);
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public IEnumerable<string> RecognizedAttributes => IsolateAttributes(Name);

    /// <summary>
    /// Returns the token texts in order of appearance, keeping duplicates; a name without braces
    /// yields an empty sequence.
    /// </summary>
    public static IEnumerable<string> IsolateAttributes(string name)
    {
        return LayerRegex.Matches(name).Cast<Match>().Select(match => match.Groups[1].Value);
    }

    public static bool ValidateCandidateName(string nameToValidate, out List<string> misspelledAttributes)
    {
        IEnumerable<string> existingAttributeNames =
            AttributeCollection.CurrentInstance.AttributeList.Select(m => m.Name);

        // Every token that matches no existing attribute name is collected, so a name with no
        // tokens validates as true with an empty list.
        misspelledAttributes = IsolateAttributes(nameToValidate)
            .Where(recognisedAttribute => !existingAttributeNames.Contains(recognisedAttribute))
            .ToList();

        return misspelledAttributes.Count == 0;
    }

    public List<string> GetLayerNames()
    {
        var layerNames = new List<string>();
        LayerListItem currLayerItem = this;

        // Work upwards from the given layer
        layerNames.Add(currLayerItem.Name);
        // Each item is treated as the child of the item directly above it; for an item at index 2,
        // the names at 2, 1 and 0 are gathered, then reversed to root-first order.
        while (currLayerItem.Index > 0) // not less than 0
        {
            currLayerItem = LayerCollection.CurrentInstance.LayerList[currLayerItem.Index - 1];
            layerNames.Add(currLayerItem.Name);
        }

        layerNames.Reverse();
        return layerNames;
    }

    public void ReIndent()
    {
        // Indent is computed from the current index and has no setter, so this notification is the
        // only way bound views learn about a new depth.
        OnPropertyChanged(nameof(Indent));
    }
}
