using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    /// <summary>
    /// Only the Name attribute is read; any other attributes of the element are ignored.
    /// </summary>
    [XmlRoot("tag")]
    public class Tag
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }
    }
}
