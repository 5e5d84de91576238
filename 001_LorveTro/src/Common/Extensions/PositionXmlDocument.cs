/*
 * Builds an XmlDocument whose elements and attributes record where they appeared in the source.
 * Load stores the reader's line info so that each CreateElement or CreateAttribute call during
 * parsing takes a copy of it. The finally block clears it, so nodes created after loading get no
 * position.
 */
using System.Xml;

namespace WG.Common.Extentions
{
    public class PositionXmlDocument : XmlDocument
    {
        IXmlLineInfo _lineInfo;

        public override XmlElement CreateElement(string prefix, string localName, string namespaceURI)
        {
            return new PositionXmlElement(prefix, localName, namespaceURI, this, _lineInfo);
        }

        public override XmlAttribute CreateAttribute(string prefix, string localName, string namespaceURI)
        {
            return new PositionXmlAttribute(prefix, localName, namespaceURI, this, _lineInfo);
        }

        public override void Load(XmlReader reader)
        {
            // A reader that does not implement IXmlLineInfo gives null here, and nodes are then
            // created without a position.
            _lineInfo = reader as IXmlLineInfo;
            try
            {
                base.Load(reader);
            }
            finally
            {
                _lineInfo = null;
            }
        }
    }
}
