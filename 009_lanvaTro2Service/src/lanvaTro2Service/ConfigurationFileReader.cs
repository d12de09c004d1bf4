/*
 * Reads XML configuration text into an XmlDocument with comment nodes dropped, and can also return
 * an MD5 hash of the file's text so callers can tell whether the file changed. The rest of the
 * class is static getters that take a node, select a target by XPath or attribute name, and
 * convert its text to int, double, string or bool. Required getters throw a plain Exception when
 * the start node, the selected node or the attribute is missing, and let parse errors escape.
 * Optional getters return the caller's default for a missing node or attribute instead. The class
 * holds no state, so the usual order is simply to load a document first and then call getters on
 * its nodes.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace lanvaTro2Service
{
    /// <summary>
    /// Static class with no fields, so each method's result depends only on its arguments and, for
    /// LoadDocument, the file it reads.
    /// </summary>
    static class ConfigurationFileReader
    {
        #region Methods

        /// <summary>
        /// 从外部的字符串加载XmlDocument，这里会把注释去掉
        /// </summary>
        /// <param name="xmlString">The XML string.</param>
        /// <returns>XmlDocument.</returns>
        public static XmlDocument LoadDocumentFromString(string xmlString){
            XmlReaderSettings settings = new XmlReaderSettings();
            // Comment nodes are skipped while reading, so they never appear in the document or in
            // any ChildNodes list later returned by GetChildNodes.
            settings.IgnoreComments = true;
            XmlReader reader = XmlReader.Create(new StringReader(xmlString), settings);

            //Load it to the document
            XmlDocument doc = new XmlDocument();
            // Malformed XML makes Load throw an XmlException, and the caller receives it
            // unchanged.
            doc.Load(reader);
            reader.Close();
            reader = null;

            // The reader has already been closed, so the returned document is the only thing left
            // holding the parsed content.
            return doc;
        }

        /// <summary>
        /// Loads the configuration file, discarding the hash.
        /// </summary>
        public static XmlDocument LoadDocument(string configurationFilePath){
            // The out argument is always overwritten by the two-argument overload, so this initial
            // value is never read.
            string discardedHash = string.Empty;
            return LoadDocument(configurationFilePath, out discardedHash);
        }
        /// <summary>
        /// 装载config配置文件并且提取hash
        /// </summary>
        /// <remarks>The raw file contents are read first so that the hash is computed over the original text.</remarks>
        public static XmlDocument LoadDocument(string configurationFilePath, out string hash){
            //Don't use XmlDocument.Load because our calculated hash would differ
            string configFileContents = null;
            // The whole file is read into one string, and both the hash and the parse below use
            // that string, so they always describe the same read of the file.
            using (StreamReader reader = new StreamReader(configurationFilePath)){
                configFileContents = reader.ReadToEnd();
            }
            // The hash is taken over the decoded text, comments included, so editing only a
            // comment changes the hash even though the loaded document stays the same.
            hash = CalculateHash(configFileContents);

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            // Parsing from the string already in memory, rather than reopening the file, keeps the
            // document consistent with the hash if the file is rewritten between the two steps.
            XmlReader reader2 = XmlReader.Create(new StringReader(configFileContents), settings);

            //Load it to the document
            XmlDocument doc = new XmlDocument();
            doc.Load(reader2);
            reader2.Close();
            reader2 = null;

            return doc;
        }

        #endregion

        #region ➠ Helpers 帮助方法

        /// <summary>
        /// 取得第一層子節點
        /// </summary>
        /// <returns></returns>
        public static  XmlNodeList GetChildNodes(XmlNode rootNode, string parentNodeXPath) {
            if (rootNode == null) {
                throw (new Exception("Error getting child nodes for '" + parentNodeXPath + "' - the supplied root node was null."));
            }

            XmlNode parentNode = null;
            // A null or empty path means the root's own children are returned; any other value is
            // treated as an XPath relative to rootNode.
            if (parentNodeXPath != "" && parentNodeXPath != null) {
                // SelectSingleNode returns the first match in document order, so with repeated
                // elements only the first one's children are listed.
                parentNode = rootNode.SelectSingleNode(parentNodeXPath);
            } else {
                parentNode = rootNode;
            }

            if (parentNode == null) {
                throw (new Exception("Error getting child nodes for '" + parentNodeXPath + "' - The node path could not be found."));
            }

            // ChildNodes holds every kind of child node, text nodes included, and is a live list
            // that reflects later edits to the document.
            return parentNode.ChildNodes;
        }

        /// <summary>
        /// Returns the first node the XPath matches and throws when nothing matches, so callers can
        /// use the result without a null check.
        /// </summary>
        public static XmlNode SelectNode(XmlNode xmlNode, string nodeXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml node '" + nodeXPath + "' - the supplied root node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);
            if (node == null) {
                throw (new Exception("Could not locate the node " + nodeXPath));
            }

            return node;
        }

        /// <summary>
        /// Returns every node the XPath matches, in document order, for callers that need repeated
        /// elements.
        /// </summary>
        public static XmlNodeList SelectNodes(XmlNode xmlNode, string nodesXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml nodes '" + nodesXPath + "' - the supplied root node was null."));
            }

            XmlNodeList nodes = xmlNode.SelectNodes(nodesXPath);
            if (nodes == null) {
                throw (new Exception("Could not locate the nodes " + nodesXPath));
            }

            return nodes;
        }

        public static XmlNode SelectOptionalNode(XmlNode xmlNode, string nodeXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml node '" + nodeXPath + "' - the supplied root node was null."));
            }

            // The only selection helper that passes null through on no match, for sections that
            // may be absent from the file.
            return xmlNode.SelectSingleNode(nodeXPath);
        }

        #endregion

        #region ➠ Integer methods  Integer型方法

        // case-insensstive
        public static XmlAttribute GetAttribute(XmlNode node, string attributeName){
            // The exact-name indexer is tried first; a node that is not an element has null
            // Attributes, so this line expects an element node.
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute == null) {
                // Falls back to a case-insensitive scan and takes the first attribute whose
                // lowercased name matches. For example, asking for "Port" on an element written
                // port="80" misses in the indexer and then finds "port" here.
                foreach (XmlAttribute attr in node.Attributes){
                    if (attr.Name.ToLower() == attributeName.ToLower()) {
                        attribute = attr;
                        break;
                    }
                }
            }

            // Returns null when neither lookup finds a match, and each typed attribute getter
            // decides whether that means throw or return the default.
            return attribute;
        }

        /// <summary>
        /// Gets an integer value.
        /// </summary>
        /// <param name="xmlNode">The xml node.</param>
        /// <param name="nodeXPath">The node XPath.</param>
        /// <returns></returns>
        public static int GetIntegerValue(XmlNode xmlNode, string nodeXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                throw (new Exception("Error getting integer value '" + nodeXPath + "' relative to the node '" + xmlNode.Name + "' - the node path doesn't exist."));
            }

            // int.Parse allows leading and trailing whitespace, so <timeout> 30 </timeout> gives
            // 30. Text that is not a number throws FormatException, and a value outside the Int32
            // range throws OverflowException.
            return int.Parse(node.InnerText);
        }

        public static int GetOptionalIntegerValue(XmlNode xmlNode, string nodeXPath, int defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                // The default only covers a missing node; a node that exists with bad text still
                // reaches int.Parse below and throws.
                return defaultValue;
            }

            return int.Parse(node.InnerText);
        }

        /// <summary>
        /// Gets an integer value from an attribute.
        /// </summary>
        public static int GetIntegerAttributeValue(XmlNode xmlNode, string attributeName) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            // Goes through GetAttribute, so the attribute name matches regardless of case.
            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + xmlNode.Name + "'"));
            }

            return int.Parse(attribute.Value);
        }

        public static int GetOptionalIntegerAttributeValue(XmlNode xmlNode, string attributeName, int defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null) {
                return defaultValue;
            }

            // TryParse writes its output into defaultValue. For example, with a default of 5 and
            // an attribute of "42", the method returns 42.
            int.TryParse(attribute.Value, out defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Gets an integer value from an attribute, given the root node and the path to the node.
        /// </summary>
        public static int GetIntegerAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName) {
            if (rootNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null."));
            }

            // Only the first node matching the path is checked, and its attribute must exist or
            // the method throws.
            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName
               + "' from the path '" + nodeXPath + "' relative to the node '"
               + rootNode.Name + "' - the node path doesn't exist."));
            }

            XmlAttribute attribute = GetAttribute(node, attributeName);

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + node.Name + "'"));
            }

            return int.Parse(attribute.Value);
        }

        public static int GetOptionalIntegerAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, int defaultValue) {
            if (rootNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null."));
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                return defaultValue;
            }

            // Uses the exact-name indexer rather than GetAttribute, so in this overload an
            // attribute written with different casing counts as missing and the default is
            // returned.
            XmlAttribute attribute = node.Attributes[attributeName];

            if (attribute == null) {
                return defaultValue;
            }

            // On a successful parse the attribute's number replaces the default, for example
            // "8080" returns 8080 whatever default was passed.
            int.TryParse(attribute.Value, out defaultValue);

            return defaultValue;
        }

        #endregion

        #region ➠ Double methods Double型方法

        /// <summary>
        /// Gets a double value.
        /// </summary>
        public static double GetDoubleValue(XmlNode xmlNode, string nodeXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                throw (new Exception("Error getting integer value '" + nodeXPath + "' relative to the node '" + xmlNode.Name + "' - the node path doesn't exist."));
            }

            // double.Parse uses the current culture's number format, so the accepted decimal
            // separator depends on the machine's culture setting.
            return double.Parse(node.InnerText);
        }

        public static double GetOptionalDoubleValue(XmlNode xmlNode, string nodeXPath, double defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting integer value '" + nodeXPath + "' - the supplied node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                return defaultValue;
            }

            // As with the integer version, a missing node gives the default, but existing text
            // that is not a number throws.
            return double.Parse(node.InnerText);
        }

        /// <summary>
        /// Gets a double value from an attribute.
        /// </summary>
        public static double GetDoubleAttributeValue(XmlNode xmlNode, string attributeName) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + xmlNode.Name + "'"));
            }

            // Attribute names are matched case-insensitively through GetAttribute, and the value
            // is parsed with the current culture.
            return double.Parse(attribute.Value);
        }

        public static double GetOptionalDoubleAttributeValue(XmlNode xmlNode, string attributeName, double defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null) {
                return defaultValue;
            }

            // TryParse writes its output into defaultValue, so a parsed value such as "0.25" is
            // what gets returned.
            double.TryParse(attribute.Value, out defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Gets a double value from an attribute, given the root node and the path to the node.
        /// </summary>
        public static double GetDoubleAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName) {
            if (rootNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null."));
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName
               + "' from the path '" + nodeXPath + "' relative to the node '"
               + rootNode.Name + "' - the node path doesn't exist."));
            }

            // Selects the first node matching the path, then finds the attribute on it with
            // case-insensitive matching.
            XmlAttribute attribute = GetAttribute(node, attributeName);

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + node.Name + "'"));
            }

            return double.Parse(attribute.Value);
        }

        public static double GetOptionalDoubleAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, double defaultValue) {
            if (rootNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null."));
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                return defaultValue;
            }

            // Exact-name indexer, as in the other path-plus-attribute optional getters, so a name
            // with different casing falls back to the default.
            XmlAttribute attribute = node.Attributes[attributeName];

            if (attribute == null) {
                return defaultValue;
            }

            double.TryParse(attribute.Value, out defaultValue);

            return defaultValue;
        }

        #endregion

        #region ➠ String Methods String型方法

        /// <summary>
        /// Gets a string value.
        /// </summary>
        public static string GetStringValue(XmlNode xmlNode, string nodeXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting string value '" + nodeXPath + "' - the supplied node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                throw (new Exception("Error getting string value '" + nodeXPath + "' relative to the node '" + xmlNode.Name + "' - the node path doesn't exist."));
            }

            // InnerText joins the text of all descendants, so an element with child elements
            // returns their text run together, and an empty element such as <name/> returns "".
            return node.InnerText;
        }

        public static string GetOptionalStringValue(XmlNode xmlNode, string nodeXPath, string defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting string value '" + nodeXPath + "' - the supplied node was null."));
            }

            XmlNode node = xmlNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                return defaultValue;
            }

            // A present but empty element returns "" rather than the default; only a missing node
            // yields defaultValue.
            return node.InnerText;
        }

        /// <summary>
        /// Gets a string value from an attribute.
        /// </summary>
        public static string GetStringAttributeValue(XmlNode xmlNode, string attributeName) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + xmlNode.Name + "'"));
            }

            // Returns the attribute text exactly as stored, with no trimming.
            return attribute.Value;
        }

        public static string GetOptionalStringAttributeValue(XmlNode xmlNode, string attributeName, string defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            XmlAttribute attribute = GetAttribute(xmlNode, attributeName);

            if (attribute == null) {
                return defaultValue;
            }

            // An attribute present with an empty value returns "", not the default.
            return attribute.Value;
        }

        /// <summary>
        /// Gets a string value from an attribute, given the root node and the path to the node.
        /// </summary>
        public static string GetStringAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName) {
            if (rootNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null."));
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName
               + "' from the path '" + nodeXPath + "' relative to the node '"
               + rootNode.Name + "' - the node path doesn't exist."));
            }

            // Case-insensitive attribute lookup on the first node the path selects.
            XmlAttribute attribute = GetAttribute(node, attributeName);

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + node.Name + "'"));
            }

            return attribute.Value;
        }

        public static string GetOptionalStringAttributeValue(XmlNode rootNode, string nodeXPath, string attributeName, string defaultValue) {
            if (rootNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied root node was null."));
            }

            XmlNode node = rootNode.SelectSingleNode(nodeXPath);

            if (node == null) {
                return defaultValue;
            }

            // Exact-name lookup here, unlike the two-argument overload, so casing must match for
            // the stored value to be returned.
            XmlAttribute attribute = node.Attributes[attributeName];

            if (attribute == null) {
                return defaultValue;
            }

            return attribute.Value;
        }

        #endregion

        #region ➠ Boolean Methods Boolean型方法

        /// <summary>
        /// Gets a boolean value. Values that will be accepted are true/false, 0/1.
        /// </summary>
        public static bool GetBooleanValue(XmlNode xmlNode, string nodeXPath) {
            if (xmlNode == null) {
                throw (new Exception("Error getting boolean value '" + nodeXPath + "' - the supplied node was null."));
            }

            // The starting node is kept in rootNode so the error message below can still name it
            // after xmlNode has been replaced by the selected node.
            XmlNode rootNode = xmlNode;
            xmlNode = rootNode.SelectSingleNode(nodeXPath);

            if (xmlNode == null) {
                throw (new Exception("Error getting boolean value '" + nodeXPath + "' relative to the node '" + rootNode.Name + "' - the node path doesn't exist."));
            }

            // ParseBool accepts only true, false, 1, 0 or blank text, in any letter case.
            return ParseBool(xmlNode.InnerText);
        }

        /// <summary>
        /// Returns a nullable bool so a caller can pass null as the default and tell "not
        /// configured" apart from false.
        /// </summary>
        public static bool? GetOptionalBooleanValue(XmlNode xmlNode, string nodeXPath, bool? defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting boolean value '" + nodeXPath + "' - the supplied node was null."));
            }

            xmlNode = xmlNode.SelectSingleNode(nodeXPath);

            if (xmlNode == null) {
                return defaultValue;
            }

            // A present node with text ParseBool rejects still throws; the default applies only
            // when the path matches nothing.
            return ParseBool(xmlNode.InnerText);
        }

        /// <summary>
        /// Gets a boolean value from an attribute. Values that will be accepted are true/false, 0/1.
        /// </summary>
        public static bool GetBooleanAttributeValue(XmlNode xmlNode, string attributeName) {
            // Passing a null path makes the attribute come from xmlNode itself, with no XPath
            // selection.
            return GetBooleanAttributeValue(xmlNode, null, attributeName);
        }

        /// <summary>
        /// Gets a boolean value from an attribute. Values that will be accepted are true/false, 0/1.
        /// </summary>
        public static bool GetBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, string attributeName) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            // A null path skips selection, and xmlNode is used directly.
            if (nodeXPath != null) {
                XmlNode rootNode = xmlNode;
                xmlNode = rootNode.SelectSingleNode(nodeXPath);

                if (xmlNode == null) {
                    throw (new Exception("Error getting xml attribute '" + attributeName
                   + "' from the path '" + nodeXPath + "' relative to the node '"
                   + rootNode.Name + "' - the node path doesn't exist."));
                }
            }

            // Exact-name indexer, so the attribute's casing must match; a blank value parses as
            // false.
            XmlAttribute attribute = xmlNode.Attributes[attributeName];

            if (attribute == null) {
                throw (new Exception("Could not locate the attribute '" + attributeName + "' for the element '" + xmlNode.Name + "'"));
            }

            return ParseBool(attribute.Value);
        }

        public static bool GetOptionalBooleanAttributeValue(XmlNode xmlNode, string attributeName, bool defaultValue) {
            // The bool default converts to a non-null bool?, and the callee returns either that
            // default or a ParseBool result, so the result always has a value and .Value here does
            // not throw.
            return GetOptionalBooleanAttributeValue(xmlNode, null, attributeName, defaultValue).Value;
        }

        public static bool? GetOptionalBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, string attributeName, bool? defaultValue) {
            if (xmlNode == null) {
                throw (new Exception("Error getting xml attribute '" + attributeName + "' - the supplied node was null."));
            }

            // With a path, a missing node gives the default; without one, the attribute is read
            // from xmlNode itself.
            if (nodeXPath != null) {
                xmlNode = xmlNode.SelectSingleNode(nodeXPath);

                if (xmlNode == null) {
                    return defaultValue;
                }
            }

            XmlAttribute attribute = xmlNode.Attributes[attributeName];

            // Either a missing attribute or a null value falls back to defaultValue, which may
            // itself be null.
            if (attribute == null || attribute.Value == null) {
                return defaultValue;
            }

            // An attribute that exists with an unrecognised value such as "yes" throws from
            // ParseBool instead of returning the default.
            return ParseBool(attribute.Value);
        }

        private static bool ParseBool(string val) {
            // Trimming before the switch lets " TRUE " become "true" after lowering, so padded or
            // upper-case values are accepted.
            val = val.Trim();

            switch (val.ToLower()) {
                case "true":
                case "1":
                    return true;
                case "false":
                case "0":
                // A blank value, after trimming, counts as false instead of throwing.
                case "":
                    return false;
                default:
                    // Any other text throws, and the message shows the trimmed value that was
                    // rejected.
                    throw (new Exception("Invalid boolean value: " + val));
            }
        }

        #endregion

        #region  ➠ Misc. Methods Misc型方法

        /// <summary>
        /// Calculates a hash of the contents, used to detect changes.
        /// </summary>
        /// <returns></returns>
        private static string CalculateHash(string xml){
            //Convert to bytes
            byte[] xmlBytes = System.Text.Encoding.Unicode.GetBytes(xml);

            //Create the MD5, must be disposed
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()){
                // The string is first turned into UTF-16 little-endian bytes and those bytes are
                // hashed. The hash therefore depends only on the decoded characters, so the same
                // text saved as UTF-8 or UTF-16 hashes the same.
                md5.ComputeHash(xmlBytes);
                // MD5 produces 16 bytes, which Base64 turns into a 24-character string, for
                // example for storing and later comparing against the hash of a newer read of the
                // file.
                return Convert.ToBase64String(md5.Hash);
            }
        }

        #endregion
    }
}
