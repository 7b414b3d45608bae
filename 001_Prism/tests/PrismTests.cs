/*
 * Unit tests for Prism's data layer: the chained layer list, the attribute collection with its
 * value cache, the natural-sort comparer, the embedded changelog and the XML layer contract. The
 * collections are reached through CurrentInstance, so every test starts from a constructor that
 * empties them and the cache. Each test then builds only the state it asserts on.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Prism.Data;
using Prism.Data.Changelog;
using Prism.Utility;
using Xunit;

// The layer and attribute collections are shared static instances.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prism.Tests
{
    public class PrismTests
    {
        private static readonly AttributeCollection Attributes = AttributeCollection.CurrentInstance;
        private static readonly LayerCollection Layers = LayerCollection.CurrentInstance;

        /// <summary>
        /// xUnit creates the class anew for each test, so this clearing runs before every test and
        /// no items, attributes or cached values carry over from an earlier one.
        /// </summary>
        public PrismTests()
        {
            Layers.LayerList.Clear();
            Attributes.AttributeDict.Clear();
            Attributes.AttributeList.Clear();
            Cache.ResetCache();
        }

        [Fact]
        public void Layer_list_is_one_chain_from_the_first_item_down()
        {
            Layers.AppendLayerListItem("{Object Type}");
            Layers.AppendLayerListItem("{Floor}");
            Layers.AppendLayerListItem("{Floor}");
            var floor = Layers.LayerList[1];
            // After three appends and one insert below floor, the list is expected to hold three
            // items, with the new item at index 2 directly under floor.
            Layers.InsertLayerListItem(new LayerListItem("Walls {Object Name}"), floor);

            Assert.Equal(3, Layers.LayerList.Count);
            var walls = Layers.LayerList[2];
            // GetLayerNames walks from the first item down to this one, so the chain holds the
            // names above walls and its own name last.
            Assert.Equal(new[] { "{Object Type}", "{Floor}", "Walls {Object Name}" }, walls.GetLayerNames());
            Assert.Equal(2, walls.Index);
            // Indent follows Index: at index 2 it is four spaces, two per level.
            Assert.Equal("    ", walls.Indent);
            // An item never added to the list is a chain of its own and reports index -1.
            Assert.Equal(new[] { "Loose" }, new LayerListItem("Loose").GetLayerNames());
            Assert.Equal(-1, new LayerListItem("Loose").Index);

            // Removing floor closes the gap, so walls now hangs directly under the first item.
            Layers.RemoveLayerListItem(floor);
            Assert.Equal(new[] { "{Object Type}", "Walls {Object Name}" }, walls.GetLayerNames());
        }

        [Fact]
        public void Names_are_checked_against_the_known_attributes()
        {
            // IsolateAttributes returns the text inside each pair of braces in order of
            // appearance, and nothing for a name without braces.
            Assert.Equal(new[] { "a", "b" }, LayerListItem.IsolateAttributes("{a} {b}"));
            Assert.Empty(LayerListItem.IsolateAttributes("Plain"));
            Attributes.AddAttributeListItem("Floor", "1", Guid.NewGuid());
            Attributes.Sort();

            // Only Floor is known after the add, so a name using it passes with no unknowns, and a
            // name without braces passes with nothing to check.
            Assert.True(LayerListItem.ValidateCandidateName("Level {Floor}", out var none));
            Assert.Empty(none);
            Assert.True(LayerListItem.ValidateCandidateName("No braces", out _));
            // Unknown names come back in order of appearance; the known Floor between them is left
            // out.
            Assert.False(LayerListItem.ValidateCandidateName("{Flor}-{Floor}-{Room}", out var misspelled));
            Assert.Equal(new[] { "Flor", "Room" }, misspelled);
        }

        [Fact]
        public void Attributes_keep_one_item_per_name_and_each_value_once()
        {
            Assert.Equal(new[] { "Object Name", "Object Color", "Object Type" }, Attributes.DefaultAttributeNames);
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var floor = Attributes.AddAttributeListItem("Floor", "1", first);
            // Adding a name that already exists returns the existing item, even when the value
            // comes from another object.
            Assert.Same(floor, Attributes.AddAttributeListItem("Floor", "1", second));
            Attributes.AddAttributeListItem("Floor", "2", second);
            Attributes.AddAttributeListItem("Area", "10", first);
            Attributes.Sort();

            Assert.Equal(new[] { "Area", "Floor" }, Attributes.AttributeList.Select(a => a.Name));
            // Value 1 arrives twice but is kept once, so two distinct values give a count of 2.
            Assert.Equal(new[] { "1", "2" }, floor.TotalValues);
            Assert.Equal(2, floor.TotalValueCount);
            Assert.Equal("{Floor}", floor.DressAttribute());

            // Selecting the same value twice counts once, and an unknown attribute name is ignored
            // without an error.
            Attributes.UpdateSelectedAttributeItemCount("Floor", "2");
            Attributes.UpdateSelectedAttributeItemCount("Floor", "2");
            Attributes.UpdateSelectedAttributeItemCount("Unknown", "2");
            Assert.Equal(1, floor.SelectedValueCount);
            Assert.True(floor.HasValueSelected);

            // The cache is keyed by object and attribute: the second object got Floor 1 and then
            // Floor 2 and reads back 2. An attribute it never got gives null, while an unknown
            // object gives a non-null result.
            Assert.Equal("2", Cache.GetFromCache(second, "Floor"));
            Assert.Null(Cache.GetFromCache(second, "Area"));
            Assert.Equal("", Cache.GetFromCache(Guid.NewGuid(), "Floor"));
        }

        [Fact]
        public void Natural_sort_compares_digit_runs_by_value()
        {
            // Digit runs compare by number, so Layer2 comes before Layer10 and a bare prefix comes
            // before the same prefix with digits. OrderBy is stable and 007 comes first in the
            // input, so 7 ending up first means the comparer itself ranks it ahead at equal value.
            var sorted = new[] { "Layer10", "Layer2", "Layer1", "Layer", "007", "7" }.OrderBy(s => s, new NaturalSortComparer());
            Assert.Equal(new[] { "7", "007", "Layer", "Layer1", "Layer2", "Layer10" }, sorted);
            // A null argument compares as equal instead of throwing.
            Assert.Equal(0, new NaturalSortComparer().Compare(null, "a"));
        }

        [Fact]
        public void Changelog_is_read_from_the_embedded_file()
        {
            Assert.StartsWith("Prism changelog", Changelog.GetChangelog());
        }

        [Fact]
        public void Layer_lists_are_written_as_repeated_layer_elements_and_read_back()
        {
            var contract = new DataContract
            {
                Layers = new[] { new ItemContract { Name = "{Floor}", Color = "Red" }, new ItemContract { Name = "Walls", Color = "#1E90FF" } },
            };
            var serializer = new XmlSerializer(typeof(DataContract));
            var writer = new StringWriter();
            serializer.Serialize(writer, contract);

            // Layers is written as Layer elements directly under the root, with no wrapping
            // element, each with a Name child.
            var layers = XDocument.Parse(writer.ToString()).Root.Elements("Layer").ToList();
            Assert.Equal(new[] { "{Floor}", "Walls" }, layers.Select(l => (string)l.Element("Name")));
            var read = (DataContract)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(new[] { "Red", "#1E90FF" }, read.Layers.Select(l => l.Color));
        }
    }
}
