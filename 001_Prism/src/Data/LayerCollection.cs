/*
 * Holds the ordered layer items as a shared observable singleton. Items are appended only under a
 * name that is not already present, inserted directly after a given item, or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prism.Properties;

namespace Prism.Data
{
    public class LayerCollection : ObservableObject
    {
        public ObservableCollection<LayerListItem> LayerList { get; private set; } = new ObservableCollection<LayerListItem>();

        private LayerCollection() { }

        public void AppendLayerListItem(string name)
        {
            // Do not append if item already exist
            if (LayerList.Any(l => l.Name == name)) return;

            LayerList.Add(new LayerListItem(name));
        }

        public void InsertLayerListItem(LayerListItem itemToInsert, LayerListItem afterThisItem)
        {
            // The position is afterThisItem.Index plus one; Insert throws if that position is
            // greater than the list count.
            LayerList.Insert(afterThisItem.Index + 1, itemToInsert);
        }

        public void RemoveLayerListItem(LayerListItem item)
        {
            LayerList.Remove(item);
        }

        public static LayerCollection CurrentInstance { get; } = new LayerCollection();
    }
}
