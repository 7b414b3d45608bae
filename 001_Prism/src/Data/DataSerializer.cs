/*
 * XML-serializable contracts: a data contract holding an array of layer items, each with a name
 * and a color.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Prism.Data;

// Data Contract
public class DataContract
{
    [XmlElement("Layer")] public ItemContract[] Layers { get; set; }
}


// Items Contract
public class ItemContract
{
    public string Name;
    public string Color;
}
