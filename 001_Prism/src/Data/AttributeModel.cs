/*
 * Builds the attribute side of the model: each attribute name gets one AttributeListItem holding
 * the distinct values seen across objects and the distinct values among selected objects.
 * AddAttributeListItem records a value in the shared singleton and also stores it per object in
 * the static Cache, which can then be queried by object id and attribute name. AttributeList is
 * the observable list, and it stays empty until Sort copies the dictionary into it ordered by
 * name, so Sort must run after values are added. ResetCache empties only Cache and leaves
 * AttributeDict as it is.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prism.Properties;
using Rhino.DocObjects;

namespace Prism.Data
{
    public class AttributeCollection : ObservableObject
    {
        /// <summary>
        /// Keyed by attribute name with one item per name; Sort rebuilds AttributeList from this
        /// dictionary.
        /// </summary>
        public Dictionary<string, AttributeListItem> AttributeDict { get; private set; } = new Dictionary<string, AttributeListItem>();
        public ObservableCollection<AttributeListItem> AttributeList { get; private set; } = new ObservableCollection<AttributeListItem>();
        /// <summary>
        /// Names of the built-in object attributes, taken from localized strings.
        /// </summary>
        public List<string> DefaultAttributeNames { get; private set; } = new List<string> { Localization.OBJECT_NAME, Localization.OBJECT_COLOR, Localization.OBJECT_TYPE };

        /// <summary>
        /// The constructor is private, so CurrentInstance is the only instance and every caller
        /// shares its state.
        /// </summary>
        private AttributeCollection() { }
        public AttributeListItem AddAttributeListItem(string name, string val, Guid objID)
        {
            // The first value for a name creates its item, and later values for that name reuse
            // it. For example, two objects with the values A and A give one item with one total
            // value.
            if (!AttributeDict.TryGetValue(name, out AttributeListItem attribItem))
            {
                attribItem = new AttributeListItem(name);
                AttributeDict[name] = attribItem;
            }
            attribItem.AddTotalValue(val);

            // The cache is written even when the item already had the value, so each object keeps
            // its own value for each name; the same objID and name again overwrites the earlier
            // value.
            Cache.AddToCache(objID, name, val);
            return attribItem;
        }
        
        /// <summary>
        /// A name that was never added is ignored without error, so a selected value is counted
        /// only if its attribute already exists.
        /// </summary>
        public void UpdateSelectedAttributeItemCount(string name, string val)
        {
            // Assume that selected values are contained in total values
            if (!AttributeDict.TryGetValue(name, out AttributeListItem attribItem)) return;

            attribItem.AddSelectedValue(val);
        }

        public void Sort()
        {
            // Sort the attributes per name           
            var sortedDic = AttributeDict.OrderBy(s => s.Key);

            // The list is cleared and then refilled, which raises a reset followed by one add
            // notification per item. OrderBy uses the default string comparison here, not
            // NaturalSortComparer.
            AttributeList.Clear();

            foreach (var item in sortedDic)
            {
                AttributeList.Add(item.Value);
            }
        }

        public static AttributeCollection CurrentInstance { get; } = new AttributeCollection();
    }

    public class AttributeListItem : ObservableObject
    {
        public ObservableCollection<string> TotalValues { get; private set; } = new ObservableCollection<string>();
        public ObservableCollection<string> SelectedValues { get; private set; } = new ObservableCollection<string>();

        /// <summary>
        /// The sets reject duplicates quickly, so the observable collections, which raise change
        /// events, receive each value only once.
        /// </summary>
        private HashSet<string> _totalValues = new HashSet<string>();
        private HashSet<string> _selectedValues = new HashSet<string>();
        public AttributeListItem(string name) 
        {
            Name = name;
        }

        public string Name { get; set; }
        public int TotalValueCount => TotalValues.Count;
        public int SelectedValueCount => SelectedValues.Count;
        public bool HasValueSelected => SelectedValueCount > 0;

        public void AddTotalValue(string val)
        {
            // Add to total possibilities
            if (!_totalValues.Add(val)) return;

            TotalValues.Add(val);

            // Notify that the count has changed
            OnPropertyChanged(nameof(TotalValueCount));
        }

        public void AddSelectedValue(string val)
        {
            // Add to selected list
            if (_selectedValues.Add(val))
            {
                SelectedValues.Add(val);
                // Notify that the count has changed
                OnPropertyChanged(nameof(SelectedValueCount));
            }
            // This notification is raised even when the value was a duplicate and the count did
            // not change.
            OnPropertyChanged(nameof(HasValueSelected));
        }

        public string DressAttribute() => DressAttribute(Name);
        /// <summary>
        /// Wraps a name in braces, so the name Width becomes {Width}.
        /// </summary>
        public static string DressAttribute(string attribute) => "{" + attribute + "}";
    }

    public static class Cache
    {
        /// <summary>
        /// Maps an object id to that object's attribute name and value pairs.
        /// </summary>
        private static Dictionary<Guid, Dictionary<string, string>> ObjectsCache { get; } = new Dictionary<Guid, Dictionary<string, string>>();

        public static void ResetCache() => ObjectsCache.Clear();

        public static void AddToCache(Guid objID, string key, string value)
        {
            if (!ObjectsCache.TryGetValue(objID, out Dictionary<string, string> objDic))
            {
                objDic = new Dictionary<string, string>();
                ObjectsCache[objID] = objDic;
            }

            objDic[key] = value;
        }

        public static string GetFromCache(Guid objID, string key)
        {
            // An unknown object gives an empty string, while a known object that lacks the key
            // gives null, the default value from TryGetValue.
            if (!ObjectsCache.TryGetValue(objID, out Dictionary<string, string> attribDict)) return "";

            _ = attribDict.TryGetValue(key, out string val);

            return val;
        }
    }
}
