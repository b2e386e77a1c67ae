/*
 * Static helpers over System.Xml for the scheduler: getting and setting attributes, copying
 * elements between documents, parsing typed attributes, and packing an error code and details into
 * a Result element and reading them back. Copies keep only elements and attributes.
 */
using System;
using System.Xml;
using System.IO;
using System.Globalization;

namespace SLGraphScheduler
{
    internal class XmlHelper
    {
        /// <summary>
        /// Private constructor; all members are static.
        /// </summary>
        private XmlHelper()
        {
        }

        //-----------------------------------------

        public static string GetChildsXml(XmlNode node, string childName)
        {
            // Joins copies of each direct child element named exactly childName (case-sensitive)
            // with "\n", so two matches give their two XML strings separated by a newline. Returns
            // null, not an empty string, when none match, and text inside the copies is dropped.
            string xml = null;

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Element || String.Compare(childNode.Name, childName) != 0)
                    continue;

                XmlDocument xmlDoc = new XmlDocument();
                CopyNode(xmlDoc.AppendChild(xmlDoc.CreateElement(childNode.Name)), childNode);

                if (xml == null)
                    xml = xmlDoc.InnerXml;
                else
                    xml += "\n" + xmlDoc.InnerXml;
            }

            return xml;
        }

        //-----------------------------------------

        public static string WriteToString(XmlDocument xmlDoc)
        {
            // Âíèìàíèå!!! øèôðîâêà ìåíÿåòñÿ ïðè âûâîäå ðåçóëüòàòîâ â äðóãîé êîäîâîé ñòðàíèöå (425)  

            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                // Save writes an XML declaration whose encoding comes from the writer, and a
                // StringWriter reports UTF-16.
                xmlDoc.Save(sw);

                return sw.ToString();
            }
        }

        //-----------------------------------------

        public static void AppendAttribute(XmlNode node, string name, string value)
        {
            // Sets the value of an existing attribute or creates it, so repeated calls overwrite
            // rather than duplicate.
            XmlAttribute attribute = GetAttributeByName(node, name);

            if (attribute == null)
                attribute = node.Attributes.Append(node.OwnerDocument.CreateAttribute(name));

            attribute.Value = value;
        }

        public static XmlAttribute GetAttributeByName(XmlNode node, string name)
        {
            // The attribute collection's name indexer returns null when the attribute is absent,
            // and callers test for that null.
            return node.Attributes[name];
        }

        public static XmlNode GetFirtsElementByName(XmlNodeList nodeList, string name)
        {
            foreach(XmlNode node in nodeList)
            {
                // Unlike GetChildsXml, this match ignores case, and only the given list is
                // searched, not descendants.
                if (node.NodeType != XmlNodeType.Element || String.Compare(node.Name, name, true) != 0)
                    continue;
                
                return node;
            }

            return null;
        }

        //-----------------------------------------

        public static void AppendNode(XmlNode dstParentNode, XmlNode srcNode)
        {
            // Recursively appends a deep copy of srcNode under dstParentNode, built in the
            // destination's document. Text, comments and other non-element children are dropped.
            if (srcNode.NodeType != XmlNodeType.Element) return;

            XmlNode dstNode = dstParentNode.AppendChild(dstParentNode.OwnerDocument.CreateElement(srcNode.Name));

            foreach (XmlAttribute attribute in srcNode.Attributes)
            {
                AppendAttribute(dstNode, attribute.Name, attribute.Value);
            }

            foreach (XmlNode childNode in srcNode.ChildNodes)
            {
                if (childNode.NodeType == XmlNodeType.Element)
                    AppendNode(dstNode, childNode);
            }

        }

        /// <summary>
        /// Fills an existing element rather than creating one. Attributes with the same name are
        /// overwritten and others added, and element children are appended after whatever dstNode
        /// already holds.
        /// </summary>
        public static void CopyNode(XmlNode dstNode, XmlNode srcNode)
        {
            if (srcNode.NodeType != XmlNodeType.Element || dstNode.NodeType != XmlNodeType.Element) return;

            foreach (XmlAttribute attribute in srcNode.Attributes)
            {
                AppendAttribute(dstNode, attribute.Name, attribute.Value);
            }

            foreach (XmlNode childNode in srcNode.ChildNodes)
            {
                if (childNode.NodeType == XmlNodeType.Element) 
                    AppendNode(dstNode, childNode);
            }

        }

        /// <summary>
        /// Tries the attribute value as a Guid, then again with its first and last characters
        /// removed. Any failure, including a missing attribute, returns false with Guid.Empty.
        /// </summary>
        public static bool GetGuidAttribute(XmlNode node, string name, out Guid value)
        {
            value = Guid.Empty;

            try
            {
                XmlAttribute attribute = GetAttributeByName(node, name);
                try
                {
                    value = new Guid(attribute.Value);
                }
                catch
                {
                    // For example, a 38-character value loses one character at each end and is
                    // parsed as 36.
                    value = new Guid(attribute.Value.Substring(1, attribute.Value.Length - 2));
                }

                return true;
            }
            catch
            {
            }

            return false;
        }

        public static bool GetUintAttribute(XmlNode node, string name, out uint value)
        {
            value = 0;

            try
            {
                XmlAttribute attribute = GetAttributeByName(node, name);
                // A missing attribute passes null to Convert.ToUInt32, which returns 0, so the
                // method reports true with 0. Text that is negative, fractional or above
                // 4294967295 throws and gives false.
                value = Convert.ToUInt32(attribute.Value, CultureInfo.InvariantCulture);

                return true;
            }
            catch
            {
            }

            return false;
        }

        public static bool GetIntAttribute(XmlNode node, string name, out int value)
        {
            value = 0;

            try
            {
                XmlAttribute attribute = GetAttributeByName(node, name);
                // Same rules as GetUintAttribute over the Int32 range; a missing attribute also
                // yields true with 0.
                value = Convert.ToInt32(attribute.Value, CultureInfo.InvariantCulture);

                return true;
            }
            catch
            {
            }

            return false;
        }

        public static void AddErrorDescription(XmlNode xmlNode, int errorCode, string details)
        {
            // The code is written in invariant culture, so GetErrorDescription reads it back as
            // the same number.
            AppendAttribute(xmlNode, XmlTags.MessageCode, errorCode.ToString(CultureInfo.InvariantCulture));

            // Null details leave any existing Details attribute unchanged.
            if (details != null)
            {
                AppendAttribute(xmlNode, XmlTags.Details, details);
            }
        }

        /// <summary>
        /// Never throws: malformed XML, or no top-level Result element (matched ignoring case),
        /// leaves 0 and null. Without a Details attribute the lookup throws after the code was
        /// read, so &lt;Result MessageCode="5"/&gt; yields 5 and null.
        /// </summary>
        public static void GetErrorDescription(string result, out int errorCode, out string details)
        {
            errorCode = 0; details = null;

            try
            {
                XmlDocument xmlResultDoc = new XmlDocument();
                xmlResultDoc.LoadXml(result);

                XmlNode xmlResult = XmlHelper.GetFirtsElementByName(xmlResultDoc.ChildNodes, XmlTags.Result);
                if (xmlResult == null) return;

                XmlHelper.GetIntAttribute(xmlResult, XmlTags.MessageCode, out errorCode);
                details = XmlHelper.GetAttributeByName(xmlResult, XmlTags.Details).Value;
            }
            catch
            {
            }
        }
    }
  
}
