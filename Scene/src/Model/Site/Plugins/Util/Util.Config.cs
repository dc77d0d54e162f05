using System.Xml.Schema;
using System.Xml.Serialization;

namespace Scene.Model.Site.Plugins.Util
{
}
