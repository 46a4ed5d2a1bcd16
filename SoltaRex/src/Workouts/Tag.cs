using System.Xml.Serialization;

namespace SoltaRex.Workouts
{
    /// <summary>
    /// Only the name attribute is read; any other attributes of the element are ignored.
    /// </summary>
    [XmlRoot("tag")]
    public class Tag
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
    }
}
