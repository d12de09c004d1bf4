using System;
using System.Globalization;
using System.Xml;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace lanvaTro2Service
{
    /// <summary>
    /// ConfigurationFileReader supports the reading of configuration files and provides
    /// all found in/certOpt out/config xml files
    /// there are options to read from the whole document, a subsection of this document and from 
    /// a node/element or attribute as supplied.
    /// </summary>
    public static class ConfigurationFileReader
    {
        /// <summary>
        /// Takes the XML string and returns it as an XML Document
        /// </summary>
        /// <param name="xmlString"></param>
        /// <returns></returns>
        public static System.Xml.XmlDocument LoadDocumentFromString(string xmlString)
        {
            // Comments are skipped so they do not show up as child nodes when configuration
            // sections are walked.
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreComments = true;
            XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString), readerSettings);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlReader);
            xmlReader.Close();
            xmlReader = null;
            return xmlDoc;
        }

        /// <summary>
        /// Load an xml document from the config file path supplied.
        /// </summary>
        /// <param name="configurationFilePath">the share name of the file to get: the entire path/filename</param>
        /// <returns>the loaded xml document</returns>
        public static System.Xml.XmlDocument LoadDocument(string configurationFilePath)
        {
            string hash = string.Empty;
            // The hash is calculated and thrown away.
            return LoadDocument(configurationFilePath, out hash);
        }

        /// <summary>
        /// Load an xml document from the config file path supplied and calculates a hash value.
        /// </summary>
        /// <param name="configurationFilePath">the share name of the file to get: the entire path/filename</param>
        /// <returns>the loaded xml document</returns>
        public static System.Xml.XmlDocument LoadDocument(string configurationFilePath, out string hash)
        {
            string xmlString = null;
            using (System.IO.StreamReader xmlStreamReader = new StreamReader(configurationFilePath))
            {
                xmlString = xmlStreamReader.ReadToEnd();
            }

            // The hash is taken over the raw text before parsing, so changes to comments or white
            // space alter it as well.
            hash = CalculateHash(xmlString);

            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.IgnoreComments = true;
            XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString), readerSettings);
            
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlReader);
            xmlReader.Close();
            xmlReader = null;
            return xmlDoc;
        }

        /// <summary>
        /// The child nodes for the supplied xpath
        /// </summary>
        /// <param name="rootNode">the root node to search in</param>
        /// <param name="parentNodeXPath">the node xpath to search for</param>
        /// <returns>the child nodes of the parent</returns>
        public static XmlNodeList GetChildNodes(XmlNode rootNode, string parentNodeXPath)
        {
            // All the reader methods fail by throwing; only the Optional variants return a
            // default, and only when the path or attribute is absent.
            if (rootNode == null)
                throw new Exception("Error getting child nodes for '" + parentNodeXPath + "' - the supplied root node was null.");

            XmlNode xmlNode;

            // An empty or null path means the children of rootNode itself.
            if (parentNodeXPath == "" || parentNodeXPath == null)
            {
                xmlNode = rootNode;
            }
            else
            {
                xmlNode = rootNode.SelectSingleNode(parentNodeXPath);
            }

            if (xmlNode == null)
                throw new Exception("Error getting child nodes for '" + parentNodeXPath + "' - The node path could not be found.");

            return xmlNode.ChildNodes;
        }

        /// <summary>
        /// Gets a single xml node
        /// </summary>
        /// <param name="xmlNode">the parent node</param>
        /// <param name="nodeXPath">the node xpath to search for relative to the parent node</param>
        /// <returns>the xmlnode within the root node with the xpath</returns>
        public static XmlNode SelectNode(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml node '" + nodeXPath + "' - the supplied root node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);
            if (foundNode == null)
                throw new Exception("Could not locate the node " + nodeXPath);
            return foundNode;
        }

        /// <summary>
        /// Gets a list of nodes from the supplied xpath
        /// </summary>
        /// <param name="xmlNode">the parent node</param>
        /// <param name="nodesXPath">the node-list xpath to search for relative to the parent node</param>
        /// <returns>the list of nodes within the root node with the xpath</returns>
        public static XmlNodeList SelectNodes(XmlNode xmlNode, string nodesXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml nodes '" + nodesXPath + "' - the supplied root node was null.");

            XmlNodeList foundNodes = xmlNode.SelectNodes(nodesXPath);
            // SelectNodes returns an empty list rather than null when nothing matches, so callers
            // must also handle an empty list.
            if (foundNodes == null)
                throw new Exception("Could not locate the nodes " + nodesXPath);
            return foundNodes;
        }

        /// <summary>
        /// Gets the optional note defaulting to null
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="nodeXPath"></param>
        /// <returns></returns>
        public static XmlNode SelectOptionalNode(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml node '" + nodeXPath + "' - the supplied root node was null.");

            return xmlNode.SelectSingleNode(nodeXPath);
        }

        /// <summary>
        /// Gets the attribute with the name given and tries a lower case version if not initially found.
        /// </summary>
        /// <param name="node">The node to get the attribute from</param>
        /// <param name="attributeName">the name of the attribute</param>
        /// <returns></returns>
        public static XmlAttribute GetAttribute(XmlNode node, string attributeName)
        {
            // Tries an exact match first, then a case-insensitive scan, so "Enabled" also finds an
            // attribute named "enabled".
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null)
            {
                foreach (XmlAttribute attrib in node.Attributes)
                {
                    if (attrib.Name.ToLower() == attributeName.ToLower())
                    {
                        attribute = attrib;
                        break;
                    }
                }
            }
            return attribute;
        }

        /// <summary>
        /// Reads a integer value from the supplied node within the root node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="nodeXPath"></param>
        /// <returns></returns>
        public static int GetIntegerValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                throw new Exception("Error getting integer value '" + nodeXPath + "' relative to the node '"
                    + xmlNode.Name + "' - the node path doesn't exist.");

            // Parsed with the current culture; text that is not a whole number throws
            // FormatException.
            return int.Parse(foundNode.InnerText);
        }

        public static int GetOptionalIntegerValue(XmlNode xmlNode, string nodeXPath, int defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                return defaultValue;

            return int.Parse(foundNode.InnerText);
        }

        /// <summary>
        /// Gets the integer attribute value from the supplied node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static int GetIntegerAttributeValue(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");
            XmlAttribute foundAttribute = GetAttribute(xmlNode, attributeName);

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName
                    + "' for the element '" + xmlNode.Name + "'");

            return int.Parse(foundAttribute.Value);
        }

        public static int GetOptionalIntegerAttributeValue(XmlNode xmlNode, string attributeName, int defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");

            XmlAttribute foundAttribute = GetAttribute(xmlNode, attributeName);

            if (null == foundAttribute)
                return defaultValue;

            // TryParse sets defaultValue to 0 when parsing fails, so a malformed attribute gives
            // 0, not the supplied default.
            int.TryParse(foundAttribute.Value, out defaultValue); 

            return defaultValue;
        }

        /// <summary>
        /// Gets the integer attribute value from the supplied node using the xpath integer value from the root node given
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="nodeXPath"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static int GetIntegerAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName)
        {
            if (rootNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied root node was null.");
            XmlNode foundNode = rootNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' from the path '" + nodeXPath + "' relative to the node '" + rootNode.Name
                    + "' - the node path doesn't exist.");

            XmlAttribute foundAttribute = GetAttribute(foundNode, attributeName);

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName
                    + "' for the element '" + foundNode.Name + "'");

            return int.Parse(foundAttribute.Value);
        }

        public static int GetOptionalIntegerAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, int defaultValue)
        {
            if (rootNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied root node was null.");

            XmlNode foundNode = rootNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                return defaultValue;

            // Unlike the two-argument overload, this one looks up the attribute by exact name
            // only, without the case-insensitive fallback.
            XmlAttribute foundAttribute = foundNode.Attributes[attributeName];

            if (null == foundAttribute)
                return defaultValue;

            // A value that does not parse returns 0, not the default.
            int.TryParse(foundAttribute.Value, out defaultValue);

            return defaultValue;
        }



        /// <summary>
        /// Reads a double value from the supplied node within the root node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="nodeXPath"></param>
        /// <returns></returns>
        public static double GetDoubleValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                throw new Exception("Error getting integer value '" + nodeXPath + "' relative to the node '"
                    + xmlNode.Name + "' - the node path doesn't exist.");

            // The parse uses the invariant culture, so "1.5" reads the same on every server.
            return double.Parse(foundNode.InnerText, CultureInfo.InvariantCulture);
        }


        public static double GetOptionalDoubleValue(XmlNode xmlNode, string nodeXPath, double defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                return defaultValue;

            return double.Parse(foundNode.InnerText, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the double attribute value from the supplied node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static double GetDoubleAttributeValue(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");
            XmlAttribute foundAttribute = GetAttribute(xmlNode, attributeName);

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName
                    + "' for the element '" + xmlNode.Name + "'");

            return double.Parse(foundAttribute.Value, CultureInfo.InvariantCulture);
        }

        public static double GetOptionalDoubleAttributeValue(XmlNode xmlNode, string attributeName, double defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");

            XmlAttribute foundAttribute = GetAttribute(xmlNode, attributeName);

            if (null == foundAttribute)
                return defaultValue;

            // A value that does not parse returns 0.0, not the default.
            double.TryParse(foundAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Gets the double attribute value from the supplied node using the xpath double value from the root node given
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="nodeXPath"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static double GetDoubleAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName)
        {
            if (rootNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied root node was null.");
            XmlNode foundNode = rootNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' from the path '" + nodeXPath + "' relative to the node '" + rootNode.Name
                    + "' - the node path doesn't exist.");

            XmlAttribute foundAttribute = GetAttribute(foundNode, attributeName);

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName
                    + "' for the element '" + foundNode.Name + "'");

            return double.Parse(foundAttribute.Value, CultureInfo.InvariantCulture);
        }

        public static double GetOptionalDoubleAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, double defaultValue)
        {
            if (rootNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied root node was null.");
            XmlNode foundNode = rootNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                return defaultValue;

            // Exact-name lookup only; differently cased attributes are treated as absent.
            XmlAttribute foundAttribute = foundNode.Attributes[attributeName];

            if (null == foundAttribute)
                return defaultValue;

            double.TryParse(foundAttribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out defaultValue);

            return defaultValue;
        }



        /// <summary>
        /// Gets a string value from the supplied node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="nodeXPath"></param>
        /// <returns></returns>
        public static string GetStringValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting string value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                throw new Exception("Error getting string value '" + nodeXPath + "' relative to the node '"
                    + xmlNode.Name + "' - the node path doesn't exist.");

            return foundNode.InnerText;
        }

        public static string GetOptionalStringValue(XmlNode xmlNode, string nodeXPath, string defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting string value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode foundNode = xmlNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                return defaultValue;

            return foundNode.InnerText;
        }


        /// <summary>
        /// Gets the specified attribute's string value in the supplied xml node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static string GetStringAttributeValue(XmlNode xmlNode, string attributeName)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");
            XmlAttribute foundAttribute = GetAttribute(xmlNode, attributeName);

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName
                    + "' for the element '" + xmlNode.Name + "'");

            return foundAttribute.Value;
        }

        public static string GetOptionalStringAttributeValue(XmlNode xmlNode, string attributeName, string defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");
            XmlAttribute foundAttribute = GetAttribute(xmlNode, attributeName);
            if (null == foundAttribute)
                return defaultValue;

            return foundAttribute.Value;
        }

        /// <summary>
        /// Gets the specified attribute's string value in the supplied xml node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static string GetStringAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName)
        {
            if (rootNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied root node was null.");
            XmlNode foundNode = rootNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName 
                    + "' from the path '" + nodeXPath + "' relative to the node '" + rootNode.Name
                    + "' - the node path doesn't exist.");

            XmlAttribute foundAttribute = GetAttribute(foundNode, attributeName);

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName 
                    + "' for the element '" + foundNode.Name + "'");

            return foundAttribute.Value;
        }

        public static string GetOptionalStringAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, string defaultValue)
        {
            if (rootNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied root node was null.");
            XmlNode foundNode = rootNode.SelectSingleNode(nodeXPath);

            if (foundNode == null)
                return defaultValue;

            // Exact-name lookup only, unlike the overload without a path.
            XmlAttribute foundAttribute = foundNode.Attributes[attributeName];

            if (foundAttribute == null)
                return defaultValue;

            return foundAttribute.Value;
        }

        /// <summary>
        /// Gets a boolean value from the node path in the supplied xml node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="nodeXPath"></param>
        /// <returns></returns>
        public static bool GetBooleanValue(XmlNode xmlNode, string nodeXPath)
        {
            if (xmlNode == null)
                throw new Exception("Error getting boolean value '" + nodeXPath + "' - the supplied node was null.");

            XmlNode originalNode = xmlNode;
            xmlNode = originalNode.SelectSingleNode(nodeXPath);

            if (xmlNode == null)
                throw new Exception("Error getting boolean value '" + nodeXPath + "' relative to the node '"
                    + originalNode.Name + "' - the node path doesn't exist.");

            // Accepts only the forms that ParseBool knows; any other text throws.
            return ParseBool(xmlNode.InnerText);
        }

        public static bool? GetOptionalBooleanValue(XmlNode xmlNode, string nodeXPath, bool? defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting boolean value '" + nodeXPath + "' - the supplied node was null.");

            xmlNode = xmlNode.SelectSingleNode(nodeXPath);

            if (xmlNode == null)
                return defaultValue;

            return ParseBool(xmlNode.InnerText);
        }

        /// <summary>
        /// Gets a boolean from the attribute value supplied node
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static bool GetBooleanAttributeValue(XmlNode xmlNode, string attributeName)
        {
            return GetBooleanAttributeValue(xmlNode, null, attributeName);
        }

        /// <summary>
        /// Gets the boolean attribute value from the supplied node from the attribute name and the xpath to get to it
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="nodeXPath"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public static bool GetBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, string attributeName)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");

            // A null path reads the attribute from xmlNode itself.
            if (nodeXPath != null)
            {
                XmlNode originalNode = xmlNode;
                xmlNode = originalNode.SelectSingleNode(nodeXPath);

                if (xmlNode == null)
                    throw new Exception("Error getting xml attribute '" + attributeName
                        + "' from the path '" + nodeXPath + "' relative to the node '" + originalNode.Name
                        + "' - the node path doesn't exist.");
            }

            // Exact-name lookup only, without the case-insensitive fallback in GetAttribute.
            XmlAttribute foundAttribute = xmlNode.Attributes[attributeName];

            if (null == foundAttribute)
                throw new Exception("Could not locate the attribute '" + attributeName
                    + "' for the element '" + xmlNode.Name + "'");

            return ParseBool(foundAttribute.Value);
        }

        public static bool GetOptionalBooleanAttributeValue(XmlNode xmlNode, string attributeName, bool defaultValue)
        {
            // Passing a non-null default means the result is never null, so .Value cannot throw
            // here.
            return GetOptionalBooleanAttributeValue(xmlNode, null, attributeName, defaultValue).Value;
        }

        public static bool? GetOptionalBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, string attributeName, bool? defaultValue)
        {
            if (xmlNode == null)
                throw new Exception("Error getting xml attribute '" + attributeName
                    + "' - the supplied node was null.");

            if (nodeXPath != null)
            {
                xmlNode = xmlNode.SelectSingleNode(nodeXPath);

                if (xmlNode == null)
                    return defaultValue;
            }

            XmlAttribute foundAttribute = xmlNode.Attributes[attributeName];

            // An attribute that is present but empty is not treated as missing; it goes to
            // ParseBool and reads as false.
            if (null == foundAttribute || null == foundAttribute.Value)
                return defaultValue;

            return ParseBool(foundAttribute.Value);
        }

        /// <summary>
        /// Internal helper
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool ParseBool(string val)
        {
            // White space is trimmed first and case is ignored, so " TRUE " reads as true; an
            // empty or all-space value reads as false.
            val = val.Trim();

            switch (val.ToLower())
            {
                case "1":
                case "true":
                    return true;

                case "":
                case "0":
                case "false":
                    return false;
            }

            // Any other text, such as "yes", throws instead of defaulting.
            throw new Exception("Invalid boolean value: " + val);
        }

        /// <summary>
        /// Calculates the hash string from the xml.  Uses MD5.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static string CalculateHash(string xml)
        {
            //md5 hashing algorithm
            Byte[] originalBytes = System.Text.Encoding.Unicode.GetBytes(xml);
            // The text is hashed as UTF-16 bytes and returned as Base64, so equal hashes mean
            // identical file text.
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                md5.ComputeHash(originalBytes);
                return Convert.ToBase64String(md5.Hash);
            }
        }

    }
}
