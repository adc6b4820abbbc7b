using System.Xml.Serialization;

namespace NetFSTools
{
}
