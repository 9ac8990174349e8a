/*
 * An XML-serializable list of Mapping entries whose document root element is Mappings.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace BuildVirtualizer
{
    [XmlRoot( "Mappings" )]
    public class MappingCollection : Collection<Mapping>
    {
    }
}
