using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SimplDeploy.Xml.Linq
{
    public static class XContainerExtension
    {
        /// <summary>
        /// Child elements with the given local name, whatever their XML namespace.
        /// </summary>
        public static IEnumerable<XElement> ElementsByLocalName(this XContainer container, string localName)
        {
            return container.Elements().Where(e => e.Name.LocalName == localName);
        }
    }
}
