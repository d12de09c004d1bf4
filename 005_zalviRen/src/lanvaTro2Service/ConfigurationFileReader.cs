using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace lanvaTro2Service
{
    /// <summary>
    /// This class contains methods for loading and parsing and XML configuration file
    /// </summary>
    internal static class ConfigurationFileReader
    {
        /// <summary>
        /// Loads an XmlDocument from an xml specified as a String.
        /// Ignores any comment nodes.
        /// </summary>
        /// <param name="xmlString">The XML to be loaded into the Xml Document.</param>
        /// <returns></returns>
        public static XmlDocument LoadDocumentFromString(string xmlString)
        {
            // IgnoreComments drops comment nodes while parsing, so later ChildNodes lists and
            // InnerText never include comment content. A null xmlString makes the StringReader
            // constructor throw ArgumentNullException.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;

            XmlReader reader = XmlReader.Create(new StringReader(xmlString), settings);

            // The document is built from the reader, not from a file path, so both load paths
            // parse under the same reader settings.
            XmlDocument document = new XmlDocument();
            document.Load(reader);
            reader.Close();
            reader = null;

            return document;
        }

        /// <summary>
        /// Loads an XmlDocument from the specified configuration file.
        /// Ignores any comment nodes.
        /// </summary>
        /// <param name="configurationFilePath">The file path of the XML document to load.</param>
        /// <returns></returns>
        public static XmlDocument LoadDocument(string configurationFilePath)
        {
            // The hash is computed but thrown away; this overload exists for callers that need
            // only the document.
            string hash = string.Empty;
            return LoadDocument(configurationFilePath, out hash);
        }

        /// <summary>
        /// Loads an XmlDocument from the specified configuration file and calculates the hash of the document
        /// Ignores any comment nodes
        /// </summary>
        /// <param name="configurationFilePath">The file path of the XML document to load.</param>
        /// <param name="hash">The hash of the XML document.</param>
        /// <returns></returns>
        public static XmlDocument LoadDocument(string configurationFilePath, out string hash)
        {
            string xmlString = null;
            // The whole file is read into one string first, so the same text feeds both the hash
            // and the parser. StreamReader detects a byte order mark, so the file's on-disk
            // encoding does not change the text that is hashed.
            using (StreamReader sr = new StreamReader(configurationFilePath))
            {
                xmlString = sr.ReadToEnd();
            }
            // The hash is taken from the raw text before comments are dropped. Editing only a
            // comment or whitespace therefore still changes the hash, even though the parsed
            // document is the same.
            hash = CalculateHash(xmlString);

            // These settings must match LoadDocumentFromString so that a string and a file with
            // the same content give the same document.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;

            XmlReader reader = XmlReader.Create(new StringReader(xmlString), settings);

            XmlDocument document = new XmlDocument();
            document.Load(reader);
            reader.Close();
            reader = null;

            return document;
        }

        /// <summary>
        /// Returns all the child nodes of a node selected by it's XPath within a root node.
        /// </summary>
        /// <param name="rootNode">The root node containing the node whos children we are looking for</param>
        /// <param name="parentNodeXPath">The XPath of the node within root node whos children are to be returned.  If this value
        /// is null, the rootNode child nodes are returned.</param>
        /// <returns>An XmlNodeList containing the child nodes of the specified parent node.</returns>
        public static XmlNodeList GetChildNodes(XmlNode rootNode, string parentNodeXPath)
        {
            // Every reader here throws a plain Exception rather than an argument exception, so
            // callers cannot tell failure kinds apart by exception type.
            if (rootNode == null)
            {
                throw new Exception("Error getting child nodes for '" + parentNodeXPath + "' - the supplied root node was null.");
            }

            XmlNode parentNode;
            // Only null or empty means "use the root itself". Any other path that matches nothing
            // throws instead of returning an empty list.
            if (parentNodeXPath == "" || parentNodeXPath == null)
            {
                parentNode = rootNode;
            }
            else
            {
                // SelectSingleNode keeps only the first match in document order, so children of
                // any later matches are never returned.
                parentNode = rootNode.SelectSingleNode(parentNodeXPath);
            }

            if (parentNode == null)
            {
                throw new Exception("Error getting child nodes for '" + parentNodeXPath + "' - The node path could not be found.");
            }

            // ChildNodes is a live list of the node's own children. It can hold text nodes as well
            // as elements, and later changes to the document show through it.
            return parentNode.ChildNodes;
        }

        /// <summary>
        /// Selects an XML node using an XPath relative to an XmlNode
        /// </summary>
        /// <param name="xmlNode">The root of the XPath</param>
        /// <param name="nodeXPath">The XPath of the XML node that is to be located.</param>
        /// <returns>The XML node that was identified by the nodeXPath</returns>
        public static XmlNode SelectNode(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml node '" + nodeXPath + "' - the supplied root node was null.");
            }

            // When several nodes match, the first in document order wins. A missing node throws;
            // use SelectOptionalNode when absence is allowed.
            XmlNode resultNode = xmlNode.SelectSingleNode(nodeXPath);

            if (resultNode == null)
            {
                throw new Exception("Could not locate the node " + nodeXPath);
            }
            return resultNode;
        }

        /// <summary>
        /// Selects an XML node using an XPath relative to an XmlNode
        /// </summary>
        /// <param name="xmlNode">The root of the XPath</param>
        /// <param name="nodeXPath">The XPath of the XML node that is to be located.</param>
        /// <returns>The XML node that was identified by the nodeXPath</returns>
        public static XmlNodeList SelectNodes(XmlNode xmlNode, string nodesXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml nodes '" + nodesXPath + "' - the supplied root node was null.");
            }

            // XmlNode.SelectNodes gives an empty list when nothing matches, so callers must test
            // Count rather than rely on an exception.
            XmlNodeList resultNodes = xmlNode.SelectNodes(nodesXPath);

            if (resultNodes == null)
            {
                throw new Exception("Could not locate the nodes " + nodesXPath);
            }
            return resultNodes;
        }

        /// <summary>
        /// Returns an optional XML node from the supplied XML document.  If the XML node cannot be found, null is returned.
        /// If the root node is not supplied, an exception is thrown.
        /// </summary>
        /// <param name="xmlNode">The node that the XPath is relative to.</param>
        /// <param name="nodeXPath">The XPath to the node being retrieved.</param>
        /// <returns>An XML node from the supplied parent node.</returns>
        public static XmlNode SelectOptionalNode(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml node '" + nodeXPath + "' - the supplied root node was null.");
            }
            // Unlike SelectNode, a missing node yields null; only a null starting node throws.
            return xmlNode.SelectSingleNode(nodeXPath);
        }





        /// <summary>
        /// Gets an attribute from an XmlNode, function does case insensitive match on attribute name
        /// useful when dealing with XmlNodes created from documents with no schema (return from method xmlNode.FirstChild)
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static XmlAttribute GetAttribute(XmlNode node, string attributeName)
        {
            // The indexer matches the name exactly, including case. The node must be an element: a
            // null node, or a node whose Attributes is null, fails here with
            // NullReferenceException.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
            { //ok attribute does not exist, perform long sequential search for attribute
                foreach (XmlAttribute check in node.Attributes)
                {
                    if (check.Name.ToLower() == attributeName.ToLower())
                    {
                        attribute = check;
                        break;
                    }
                }
            }

            return attribute;
        }

        /// <summary>
        /// Returns an integer value from a node specified by its Xpath.  If no
        /// node is specified, the node given is assumed to be the integer value
        /// specified.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the integer from.</param>
        /// <param name="nodeXPath">The XPath whos node integer value we are retrieving. If this value
        /// is null, the xmlNode is evaluated directly and is considered the node whos nodle we are retrieving.</param>
        /// <returns></returns>
        public static int GetIntegerValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");
            }

            // SelectSingleNode needs a real path here; a null path is not treated as "this node".
            XmlNode childNode = xmlNode.SelectSingleNode(nodeXPath);
            if (childNode == null)
            {
                throw new Exception("Error getting integer value '"
                    + nodeXPath
                    + "' relative to the node '"
                    + xmlNode.Name
                    + "' - the node path doesn't exist.");
            }
            // InnerText joins all descendant text, so <n>1<b>2</b></n> gives "12". int.Parse
            // accepts surrounding whitespace and a sign, so " -42 " gives -42. Empty or
            // non-numeric text throws FormatException, and a value outside the Int32 range throws
            // OverflowException.
            return int.Parse(childNode.InnerText);
        }

        /// <summary>
        /// Returns an integer value from a node specified by its Xpath.  If no
        /// node is specified, the default value supplied is returned.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the integer from.</param>
        /// <param name="nodeXPath">The XPath whos node integer value we are retrieving.</param>
        /// <param name="defaultValue">The value to return should the node not exist.</param>
        /// <returns>The integer value contained in the node, if it exists, otherwise the default value</returns>
        public static int GetOptionalIntegerValue(XmlNode xmlNode, string nodeXPath, int defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");
            }

            XmlNode childNode = xmlNode.SelectSingleNode(nodeXPath);

            // The default applies only when the node is missing. A node that exists but has empty
            // or non-numeric text still throws from int.Parse.
            if (childNode == null)
            {
                return defaultValue;
            }

            return int.Parse(childNode.InnerText);
        }

        /// <summary>
        /// Returns an integer value from an attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the integer from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static int GetIntegerAttributeValue(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            // The attribute name is matched exactly first, then without regard to case.
            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + xmlNode.Name + "'");
            }

            return int.Parse(attribute.Value);
        }

        /// <summary>
        /// Returns an integer value from an optional attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the integer from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static int GetOptionalIntegerAttributeValue(XmlNode xmlNode, string attributeName, int defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            // The default applies only when the attribute is absent.
            if (attribute == null)
            {
                return defaultValue;
            }

            // TryParse sets value to 0 on failure, so an attribute "abc" with default 5 returns 0,
            // not 5. An empty attribute also gives 0.
            int value;
            int.TryParse(attribute.Value, out value);
            return value;
        }

        /// <summary>
        /// Returns an integer value from an attribute relative to a supplied root XML node.
        /// </summary>
        /// <param name="rootNode">The root for the XPath to the node having the attribute with the integer in it.</param>
        /// <param name="nodeXPath">THe XPath for the node to get the integer from.</param>
        /// <param name="attributeName">The name of the attribute to get the integer from.</param>
        /// <returns>The integer value in the attribute.</returns>
        public static int GetIntegerAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName)
        {
            if (rootNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null.");
            }

            // When several nodes match, only the first is read.
            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null)
            {
                throw new Exception("Error getting xml attribute '"
                        + attributeName
                        + "' from the path '"
                        + nodeXPath
                        + "' relative to the node '"
                        + rootNode.Name
                        + "' - the node path doesn't exist.");
            }

            XmlAttribute attribute = GetAttribute(node, attributeName);

            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + node.Name + "'");
            }

            return int.Parse(attribute.Value);
        }

        /// <summary>
        /// Returns an integer value from an optional attribute relative to a supplied root XML node.
        /// </summary>
        /// <param name="rootNode">The root for the XPath to the node having the attribute with the integer in it.</param>
        /// <param name="nodeXPath">THe XPath for the node to get the integer from.</param>
        /// <param name="attributeName">The name of the attribute to get the integer from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The integer value in the attribute.</returns>
        public static int GetOptionalIntegerAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, int defaultValue)
        {
            if (rootNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null.");
            }

            // A missing node or a missing attribute both yield the default, but a malformed value
            // does not.
            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null)
            {
                return defaultValue;
            }

            // This overload uses the exact-case indexer, not GetAttribute, so Size="3" read as
            // "size" returns the default here. The three-argument overload would find it.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
            {
                return defaultValue;
            }

            // As above, an unparsable value gives 0 rather than defaultValue.
            int value;
            int.TryParse(attribute.Value, out value);
            return value;
        }

        /// <summary>
        /// Returns an double value from a node specified by its Xpath.  If no
        /// node is specified, the node given is assumed to be the double value
        /// specified.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the double from.</param>
        /// <param name="nodeXPath">The XPath whos node double value we are retrieving.</param>
        /// <returns>The double value</returns>
        public static double GetDoubleValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");
            }

            XmlNode childNode = xmlNode.SelectSingleNode(nodeXPath);
            if (childNode == null)
            {
                throw new Exception("Error getting integer value '"
                    + nodeXPath
                    + "' relative to the node '"
                    + xmlNode.Name
                    + "' - the node path doesn't exist.");
            }
            // double.Parse uses the invariant culture, so the decimal and group separators it
            // expects do not depend on the server's culture settings. Empty text throws FormatException.
            return double.Parse(childNode.InnerText, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns an double value from a node specified by its Xpath.  If no
        /// node is specified, the default double supplied
        /// specified.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the doublevalue from.</param>
        /// <param name="nodeXPath">The XPath whos node double value we are retrieving.</param>
        /// <param name="defaultValue">The value to return should the node not exist.</param>
        /// <returns>The double value</returns>
        public static double GetOptionalDoubleValue(XmlNode xmlNode, string nodeXPath, double defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");
            }

            XmlNode childNode = xmlNode.SelectSingleNode(nodeXPath);

            // The default applies only when the node is missing; empty text still throws.
            if (childNode == null)
            {
                return defaultValue;
            }

            return double.Parse(childNode.InnerText);
        }

        /// <summary>
        ///  Returns an double value from an attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the decimalmfrom.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the double from.</param>
        /// <returns></returns>
        public static double GetDoubleAttributeValue(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            // The name is matched as in GetAttribute: exact case first, then without regard to
            // case.
            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + xmlNode.Name + "'");
            }

            // Parsing follows the current culture.
            return double.Parse(attribute.Value);
        }

        /// <summary>
        ///  Returns an double value from an optional attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the decimal from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the double from.</param>
        /// <param name="defaultValue">The default value to apply</param>
        /// <returns></returns>
        public static double GetOptionalDoubleAttributeValue(XmlNode xmlNode, string attributeName, double defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null)
            {
                return defaultValue;
            }

            // TryParse leaves 0 on failure, so a malformed value returns 0.0, not defaultValue.
            double value;
            double.TryParse(attribute.Value, out value);
            return value;
        }

        /// <summary>
        /// Returns an double value from an attribute relative to a supplied root XML node.
        /// </summary>
        /// <param name="rootNode">The root for the XPath to the node having the attribute with the decimalin it.</param>
        /// <param name="nodeXPath">THe XPath for the node to get the double from.</param>
        /// <param name="attributeName">The name of the attribute to get the double from.</param>
        /// <returns>The double value in the attribute.</returns>
        public static double GetDoubleAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName)
        {
            if (rootNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null.");
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null)
            {
                throw new Exception("Error getting xml attribute '"
                        + attributeName
                        + "' from the path '"
                        + nodeXPath
                        + "' relative to the node '"
                        + rootNode.Name
                        + "' - the node path doesn't exist.");
            }

            XmlAttribute attribute = GetAttribute(node, attributeName);

            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + node.Name + "'");
            }

            return double.Parse(attribute.Value);
        }

        /// <summary>
        /// Returns an double value from an optional attribute relative to a supplied root XML node.
        /// </summary>
        /// <param name="rootNode">The root for the XPath to the node having the attribute with the decimal in it.</param>
        /// <param name="nodeXPath">THe XPath for the node to get the decimal from.</param>
        /// <param name="attributeName">The name of the attribute to get the double from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The double value in the attribute.</returns>
        public static double GetOptionalDoubleAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, double defaultValue)
        {
            if (rootNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null.");
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null)
            {
                return defaultValue;
            }

            // Exact-case lookup, unlike the three-argument overload, so a case mismatch yields the
            // default.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
            {
                return defaultValue;
            }

            // Unparsable text yields 0.0 rather than the default.
            double value;
            double.TryParse(attribute.Value, out value);
            return value;
        }

        /// <summary>
        /// Returns a string value from a node specified by its Xpath.  If no
        /// node is specified, the node given is assumed to be the integer value
        /// specified.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the integer from.</param>
        /// <param name="nodeXPath">The XPath whos node string value we are retrieving. If this value
        /// is null, the xmlNode is evaluated directly and is considered the node whos nodle we are retrieving.</param>
        /// <returns></returns>
        public static string GetStringValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting string value '" + nodeXPath + "' - the supplied node was null.");
            }

            XmlNode childNode = xmlNode.SelectSingleNode(nodeXPath);

            if (childNode == null)
            {
                throw new Exception("Error getting string value '"
                    + nodeXPath
                    + "' relative to the node '"
                    + xmlNode.Name
                    + "' - the node path doesn't exist.");
            }
            // An element that exists but is empty returns "", not an exception.
            return childNode.InnerText;
        }

        /// <summary>
        /// Returns an string value from a node specified by its Xpath.  If no
        /// node is specified, the default value supplied is returned.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="nodeXPath">The XPath whos node string value we are retrieving.</param>
        /// <param name="defaultValue">The value to return should the node not exist.</param>
        /// <returns>The integer value contained in the node, if it exists, otherwise the default value</returns>
        public static string GetOptionalStringValue(XmlNode xmlNode, string nodeXPath, string defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting string value '" + nodeXPath + "' - the supplied node was null.");
            }

            XmlNode childNode = xmlNode.SelectSingleNode(nodeXPath);

            // The default is returned only for a missing node; an empty element returns "".
            if (childNode == null)
            {
                return defaultValue;
            }

            return childNode.InnerText;
        }

        /// <summary>
        /// Returns an integer value from an attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static string GetStringAttributeValue(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            // An attribute that exists with an empty value returns "".
            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + xmlNode.Name + "'");
            }

            return attribute.Value;
        }

        /// <summary>
        /// Returns an string value from an optional attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the string from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The string value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static string GetOptionalStringAttributeValue(XmlNode xmlNode, string attributeName, string defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            // A present but empty attribute returns "" rather than defaultValue.
            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null)
            {
                return defaultValue;
            }

            return attribute.Value;
        }

        /// <summary>
        /// Returns an integer value from an attribute relative to a supplied root XML node.
        /// </summary>
        /// <param name="rootNode">The root for the XPath to the node having the attribute with the string in it.</param>
        /// <param name="nodeXPath">THe XPath for the node to get the string from.</param>
        /// <param name="attributeName">The name of the attribute to get the string from.</param>
        /// <returns>The string value in the attribute.</returns>
        public static string GetStringAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName)
        {
            if (rootNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null.");
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null)
            {
                throw new Exception("Error getting xml attribute '"
                        + attributeName
                        + "' from the path '"
                        + nodeXPath
                        + "' relative to the node '"
                        + rootNode.Name
                        + "' - the node path doesn't exist.");
            }

            XmlAttribute attribute = GetAttribute(node, attributeName);

            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + node.Name + "'");
            }

            return attribute.Value;
        }

        /// <summary>
        /// Returns an string value from an optional attribute relative to a supplied root XML node.
        /// </summary>
        /// <param name="rootNode">The root for the XPath to the node having the attribute with the string in it.</param>
        /// <param name="nodeXPath">THe XPath for the node to get the string from.</param>
        /// <param name="attributeName">The name of the attribute to get the string from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The string value in the attribute.</returns>
        public static string GetOptionalStringAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, string defaultValue)
        {
            if (rootNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null.");
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null)
            {
                return defaultValue;
            }

            // Exact-case indexer lookup, so Name="x" read as "name" returns the default here. The
            // three-argument overload would find it.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
            {
                return defaultValue;
            }

            return attribute.Value;
        }

        /// <summary>
        /// Returns an boolean value from a node specified by its Xpath.  If no
        /// node is specified, the node given is assumed to be the integer value
        /// specified.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the integer from.</param>
        /// <param name="nodeXPath">The XPath whos node string value we are retrieving. If this value
        /// is null, the xmlNode is evaluated directly and is considered the node whos nodle we are retrieving.</param>
        /// <returns></returns>
        public static bool GetBooleanValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting boolean value '" + nodeXPath + "' - the supplied node was null.");
            }

            // The starting node is kept so the error message can still name it after xmlNode is
            // overwritten.
            XmlNode origNode = xmlNode;
            xmlNode = origNode.SelectSingleNode(nodeXPath);

            if (xmlNode == null)
            {
                throw new Exception("Error getting boolean value '"
                    + nodeXPath
                    + "' relative to the node '"
                    + origNode.Name
                    + "' - the node path doesn't exist.");
            }
            // Accepts "1", "0", "true" or "false" in any case and with surrounding whitespace.
            // Empty text counts as false, and anything else throws.
            return ParseBool(xmlNode.InnerText);
        }

        /// <summary>
        /// Returns an string value from a node specified by its Xpath.  If no
        /// node is specified, the default value supplied is returned.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="nodeXPath">The XPath whos node string value we are retrieving.</param>
        /// <param name="defaultValue">The value to return should the node not exist.</param>
        /// <returns>The integer value contained in the node, if it exists, otherwise the default value</returns>
        public static bool? GetOptionalBooleanValue(XmlNode xmlNode, string nodeXPath, bool? defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting boolean value '" + nodeXPath + "' - the supplied node was null.");
            }

            // The default applies only when the node is missing. An empty element parses as false,
            // not as the default.
            xmlNode = xmlNode.SelectSingleNode(nodeXPath);
            if (xmlNode == null)
            {
                return defaultValue;
            }

            return ParseBool(xmlNode.InnerText);
        }

        /// <summary>
        /// Returns an boolean value from an attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static bool GetBooleanAttributeValue(XmlNode xmlNode, string attributeName)
        {
            // A null path makes the next overload read the attribute from xmlNode itself.
            return GetBooleanAttributeValue(xmlNode, null, attributeName);
        }

        /// <summary>
        /// Returns an integer value from an attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="nodeXPath">The XPath for the node the attribute is contained on.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static bool GetBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, string attributeName)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            // Only null skips the lookup. An empty string still goes to SelectSingleNode as an
            // XPath expression.
            if (nodeXPath != null)
            {
                XmlNode origNode = xmlNode;
                xmlNode = origNode.SelectSingleNode(nodeXPath);
                if (xmlNode == null)
                {
                    throw new Exception("Error getting xml attribute '"
                        + attributeName
                        + "' from the path '"
                        + nodeXPath
                        + "' relative to the node '"
                        + origNode.Name
                        + "' - the node path doesn't exist.");
                }
            }

            // The name is matched exactly here, without the case-insensitive fallback that
            // GetAttribute gives.
            XmlAttribute attribute = xmlNode.Attributes[attributeName];
            if (attribute == null)
            {
                throw new Exception("Could not locate the attribute '"
                    + attributeName
                    + "' for the element '"
                    + xmlNode.Name + "'");
            }

            return ParseBool(attribute.Value);
        }

        /// <summary>
        /// Returns an optional boolean value from an attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static bool GetOptionalBooleanAttributeValue(XmlNode xmlNode, string attributeName, bool defaultValue)
        {
            // .Value cannot fail here. The default passed in is never null, and every other path
            // returns a parsed bool.
            return GetOptionalBooleanAttributeValue(xmlNode, null, attributeName, defaultValue).Value;
        }

        /// <summary>
        /// Returns an string value from an optional attribute of the supplied node.
        /// </summary>
        /// <param name="xmlNode">The XML node to get the string from.</param>
        /// <param name="nodeXPath">The XPath for the node the attribute is contained on.</param>
        /// <param name="attributeName">The name of the attribute to retrieve the integer from.</param>
        /// <param name="defaultValue">The default value to apply.</param>
        /// <returns>The integer value contained in the named attribute, if it exists, otherwise the default value.</returns>
        public static bool? GetOptionalBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, string attributeName, bool? defaultValue)
        {
            if (xmlNode == null)
            {
                throw new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null.");
            }

            // Only a null path means "read from xmlNode itself", as in GetBooleanAttributeValue.
            if (nodeXPath != null)
            {
                xmlNode = xmlNode.SelectSingleNode(nodeXPath);
                if (xmlNode == null)
                {
                    return defaultValue;
                }
            }

            // Exact-case lookup, so an attribute differing only in case is treated as absent and
            // the default is returned.
            XmlAttribute attribute = xmlNode.Attributes[attributeName];

            // An attribute present with an empty value is not absent. It reaches ParseBool and
            // yields false, not the default.
            if (attribute == null || attribute.Value == null)
            {
                return defaultValue;
            }

            return ParseBool(attribute.Value);
        }

        /// <summary>
        /// Converts a string to a bool.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool ParseBool(string val)
        {
            // Whitespace is trimmed before matching, and the trimmed value is what appears in the
            // error message. For example " Yes " throws "Invalid boolean value: Yes". A null value
            // throws NullReferenceException.
            val = val.Trim();
            switch (val.ToLower())
            {
                case "1":
                case "true":
                    return true;

                case "0":
                case "false":
                // Empty text is read as false, so <flag/> or flag="" means false rather than
                // missing.
                case "":
                    return false;

                default:
                    throw new Exception("Invalid boolean value: " + val);
            }
        }

        // ==============================================
        // functions
        // ==============================================


        private static string CalculateHash(string xml)
        {
            // Encoding.Unicode is UTF-16 little-endian. The hash covers the decoded characters,
            // not the file's original bytes.
            byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(xml);
            using (MD5 md5 = MD5.Create())
            {
                // ComputeHash also leaves its result in md5.Hash, which is read next. The 16-byte
                // MD5 digest always encodes to a 24-character Base64 string ending in "==".
                md5.ComputeHash(xmlBytes);
                return Convert.ToBase64String(md5.Hash);
            }
        }
    }
}
