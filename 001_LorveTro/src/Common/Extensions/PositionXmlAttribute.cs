/*
 * Wraps an XML attribute so it keeps the line and column the reader reported when the attribute
 * was created, and exposes them through IXmlLineInfo for error messages. PositionXmlDocument
 * passes its reader's line info in. Without it, HasLineInfo is false and both numbers are 0.
 */
using System.Xml;

namespace WG.Common.Extentions
{
    public class PositionXmlAttribute : XmlAttribute, IXmlLineInfo
    {
        readonly int _lineNumber;
        readonly int _linePosition;
        readonly bool _hasLineInfo;

        internal PositionXmlAttribute(string prefix, string localName, string namespaceURI, XmlDocument document,
                                      IXmlLineInfo lineInfo)
            : base(prefix, localName, namespaceURI, document)
        {
            if (lineInfo != null)
            {
                _lineNumber = lineInfo.LineNumber;
                _linePosition = lineInfo.LinePosition;
                _hasLineInfo = true;
            }
        }

        #region IXmlLineInfo Members

        public bool HasLineInfo()
        {
            return _hasLineInfo;
        }

        public int LineNumber
        {
            get { return _lineNumber; }
        }

        public int LinePosition
        {
            get { return _linePosition; }
        }

        #endregion
    }
}
