/*
 * Reads XML from files or strings into XmlDocument objects and reads, adds and removes elements
 * and attributes in them. The loaders read the whole text first, optionally hash that text, and
 * then parse it with comments dropped. The XPath getters come in pairs. The required form throws
 * XmlException when the start node, path or attribute is missing, and the optional form returns
 * the caller's default instead; the XPath boolean getters hand their text to Utils.ParseBool. The
 * writers create nodes through the owning document and attach them to the given parent, while the
 * helpers at the end walk direct children and siblings by name instead of using XPath.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Data;
using System.Text;

// Duties: To provide useful helper methods regarding reading/writing/updating/deleting xml in a
// standard way across the whole application.

namespace corelib
{
	/// <summary>
	/// A set of static utility methods for general Xml techniques.
	/// </summary>
	public static class XmlFileHelper
	{
		/// <summary>
		/// Loads and parses an XML document from the specified file.
		/// </summary>
		/// <param name="pathname">The pathname of the file to load from.</param>
		/// <returns>An XmlDocument representation of the file.</returns>
		/// <exception cref="Exception">An Exception is thrown when there is an error
		/// reading or parsing the file.</exception>
		public static XmlDocument LoadDocument(string pathname)
		{
			// The whole file is read into a string by StreamReader, which picks the encoding from
			// a byte-order mark or else uses UTF-8, so an encoding named in the XML declaration
			// does not decide how the bytes are decoded; a missing file throws before any parsing.
			System.IO.StreamReader reader;
			using (reader = new StreamReader(pathname))
			{
				return LoadDocumentFromString(reader.ReadToEnd());
			}
		}

		public static XmlDocument LoadDocument(string pathname, out string hash)
		{
			// The hash is taken over the decoded text, so two files holding the same text in
			// different encodings give the same hash.
			System.IO.StreamReader reader;
			using (reader = new StreamReader(pathname))
			{
				return LoadDocumentFromString(reader.ReadToEnd(), out hash);
			}
		}

		/// <summary>
		/// Loads and parses an XML document from the specified XML string.
		/// </summary>
		/// <param name="xml">The XML to parse.</param>
		/// <returns>An XmlDocument representation of the XML.</returns>
		/// <exception cref="Exception">An Exception is thrown when there is an error
		/// parsing the XML.</exception>
		public static XmlDocument LoadDocumentFromString(string xml)
		{
			System.IO.StringReader reader;
			using (reader = new StringReader(xml))
			{
				XmlReaderSettings settings = new XmlReaderSettings();
				// Comments are skipped while reading, so they never appear in the returned DOM and
				// are gone if that document is later saved.
				settings.IgnoreComments = true;
				XmlReader xmlReader = XmlReader.Create(reader, settings);

				XmlDocument xmldoc = new XmlDocument();
				// Load pulls every node from the reader; malformed text throws XmlException here,
				// and so does an empty string, since a document needs a root element.
				xmldoc.Load(xmlReader);
				xmlReader.Close();
				xmlReader = null;
				settings = null;
				return xmldoc;
			}
		}

		public static XmlDocument LoadDocumentFromString(string xml, out string hash)
		{
			// The hash covers the raw text before parsing, so editing only an XML comment changes
			// the hash even though the parsed document, which has no comments, stays the same.
			hash = CalculateHash(xml);
			return LoadDocumentFromString(xml);
		}

		public static XmlNodeList GetChildNodes(XmlNode rootNode)
		{
			// No path is passed, so the children of rootNode itself are returned.
			return GetChildNodes(rootNode, null);
		}

		public static XmlNodeList GetChildNodes(XmlNode rootNode, string parentNodeXPath)
		{
			if (rootNode == null)
			{
				throw new XmlException("Error getting child nodes for '" + parentNodeXPath +
					"' - the supplied root node was null.");
			}

			XmlNode parentNode;
			// Null and empty paths are treated alike and use the node passed in as the parent;
			// otherwise only the first XPath match is used, e.g. "items/item" returns the children
			// of the first item alone.
			if (parentNodeXPath == "" || parentNodeXPath == null)
			{
				parentNode = rootNode;
			}
			else
			{
				parentNode = rootNode.SelectSingleNode(parentNodeXPath);
			}

			if (parentNode == null)
			{
				throw new XmlException("Error getting child nodes for '" + parentNodeXPath +
					"' - The node path could not be found.");
			}

			// ChildNodes is a live list holding every node type, text included, and it changes if
			// children are added or removed while a caller iterates over it.
			return parentNode.ChildNodes;
		}

		public static XmlNode SelectNode(XmlNode xmlNode, string nodeXPath)
		{
			if (xmlNode == null)
			{
				throw new XmlException("Error getting xml node '" + nodeXPath +
					"' - the supplied root node was null.");
			}

			// SelectSingleNode returns the first match in document order, so a path matching
			// several nodes quietly yields the first.
			XmlNode node = xmlNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				throw new XmlException("Could not locate the node " + nodeXPath);
			}

			return node;
		}

		public static XmlNode SelectOptionalNode(XmlNode xmlNode, string nodeXPath)
		{
			if (xmlNode == null)
			{
				throw new XmlException("Error getting xml node '" + nodeXPath +
					"' - the supplied root node was null.");
			}

			// Unlike SelectNode, a path with no match comes back as null; only a null start node
			// throws.
			return xmlNode.SelectSingleNode(nodeXPath);
		}

		public static XmlAttribute GetAttribute(XmlNode node, string attributeName)
		{
			// Expects an element: XmlNode.Attributes is null for most other node types, so a text
			// or document node fails here. A missing attribute returns null, which is what the
			// callers test for.
			return node.Attributes[attributeName];
		}
		
		
		public static int GetIntegerValue(XmlNode xmlNode, string nodeXPath)
        {
        	if (xmlNode == null)
            {
				throw new XmlException("Error getting integer value '" + nodeXPath + 
					"' - the supplied node was null.");
			}

			XmlNode node = xmlNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				throw new XmlException("Error getting integer value '" + nodeXPath + 
					"' relative to the node '" + xmlNode.Name + "' - the node path doesn't exist.");
			}

			// InnerText joins all descendant text, so <n>1<b>2</b></n> reads "12". Int32.Parse
			// accepts surrounding whitespace, so " 42 " gives 42, but other text throws
			// FormatException and values beyond the int range throw OverflowException.
			return Int32.Parse(node.InnerText);
        }
       
		public static int GetOptionalIntegerValue(XmlNode xmlNode, string nodeXPath, 
			int defaultValue)
        {
        	if (xmlNode == null)
            {
				throw new XmlException("Error getting integer value '" + nodeXPath + 
					"' - the supplied node was null.");
			}

			XmlNode node = xmlNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				// The default covers only a missing node; a node whose text is not an integer
				// still throws from Int32.Parse below.
				return defaultValue;
			}

			return Int32.Parse(node.InnerText);
        }

		public static int GetIntegerAttributeValue(XmlNode xmlNode, string attributeName)
        {
			if (xmlNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied node was null.");
			}

			// The attribute is read from the node itself with no XPath step; the error for a
			// missing one names the element so it can be found in the file.
			XmlAttribute attribute = GetAttribute(xmlNode, attributeName);
			if (attribute == null)
			{
				throw new XmlException("Could not locate the attribute '" + attributeName + 
					"' for the element '" + xmlNode.Name + "'");
			}

			return Int32.Parse(attribute.Value);
        }
       
		public static int GetOptionalIntegerAttributeValue(XmlNode xmlNode, 
			string attributeName, int defaultValue)
        {
			if (xmlNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied node was null.");
			}

			// Only a missing attribute takes this early return of the caller's default.
			XmlAttribute attribute = GetAttribute(xmlNode, attributeName);
			if (attribute == null)
			{
				return defaultValue;
			}

			Int32.TryParse(attribute.Value, out defaultValue);

			return defaultValue;
        }

		public static int GetIntegerAttributeValue(XmlNode rootNode, string nodeXPath, 
			string attributeName)
        {
			if (rootNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied root node was null.");
			}

			// The path is resolved first and the attribute is read from its first match. The two
			// failures give different messages: one names the path and the start node, the other
			// names the element that was found.
			XmlNode node = rootNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' from the path '" + nodeXPath + "' relative to the node '" + 
					rootNode.Name + "' - the node path doesn't exist.");
			}

			XmlAttribute attribute = GetAttribute(node, attributeName);
			if (attribute == null)
			{
				throw new XmlException("Could not locate the attribute '" + attributeName + 
					"' for the element '" + node.Name + "'");
			}

			// The same Int32.Parse rules as in GetIntegerValue apply to the attribute text.
			return Int32.Parse(attribute.Value);
        }
       
		public static int GetOptionalIntegerAttributeValue(XmlNode rootNode, string nodeXPath, 
			string attributeName, int defaultValue)
        {
			if (rootNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied root node was null.");
			}

			// A missing node and a missing attribute on a found node both fall back to the
			// default.
			XmlNode node = rootNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				return defaultValue;
			}

			XmlAttribute attribute = node.Attributes[attributeName];
			if (attribute == null)
			{
				return defaultValue;
			}

			Int32.TryParse(attribute.Value, out defaultValue);

			return defaultValue;
        }

		public static string GetStringValue(XmlNode xmlNode, string nodeXPath)
        {
        	if (xmlNode == null)
            {
				throw new XmlException("Error getting string value '" + nodeXPath + 
					"' - the supplied node was null.");
			}

			XmlNode node = xmlNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				throw new XmlException("Error getting string value '" + nodeXPath + 
					"' relative to the node '" + xmlNode.Name + "' - the node path doesn't exist.");
			}

			// An existing but empty element returns an empty string, not an error.
			return node.InnerText;
        }
       
		public static string GetOptionalStringValue(XmlNode xmlNode, string nodeXPath, 
			string defaultValue)
        {
        	if (xmlNode == null)
            {
				throw new XmlException("Error getting string value '" + nodeXPath + 
					"' - the supplied node was null.");
			}

			XmlNode node = xmlNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				// The default applies only when the path matches nothing; an existing empty
				// element yields "" instead of the default.
				return defaultValue;
			}

			return node.InnerText;
        }

		public static string GetStringAttributeValue(XmlNode xmlNode, string attributeName)
        {
			if (xmlNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied node was null.");
			}

			XmlAttribute attribute = GetAttribute(xmlNode, attributeName);
			if (attribute == null)
			{
				throw new XmlException("Could not locate the attribute '" + attributeName +
					"' for the element '" + xmlNode.Name + "'");
			}

			return attribute.Value;
        }

		public static string GetOptionalStringAttributeValue(XmlNode xmlNode, 
			string attributeName, string defaultValue)
        {
			if (xmlNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName +
					"' - the supplied node was null.");
			}

			XmlAttribute attribute = GetAttribute(xmlNode, attributeName);
			if (attribute == null)
			{
				// An attribute that is present but empty returns "", not the default.
				return defaultValue;
			}

			return attribute.Value;
        }

		public static string GetStringAttributeValue(XmlNode rootNode, string nodeXPath, 
			string attributeName)
        {
			if (rootNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied root node was null.");
			}

			XmlNode node = rootNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' from the path '" + nodeXPath + "' relative to the node '" + 
					rootNode.Name + "' - the node path doesn't exist.");
			}

			XmlAttribute attribute = GetAttribute(node, attributeName);
			if (attribute == null)
			{
				throw new XmlException("Could not locate the attribute '" + attributeName + 
					"' for the element '" + node.Name + "'");
			}

			return attribute.Value;
        }

		public static string GetOptionalStringAttributeValue(XmlNode rootNode, string nodeXPath, 
			string attributeName, string defaultValue)
        {
			if (rootNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied root node was null.");
			}

			XmlNode node = rootNode.SelectSingleNode(nodeXPath);
			if (node == null)
			{
				// Both a missing node and a missing attribute give the default; an empty attribute
				// gives "".
				return defaultValue;
			}

			XmlAttribute attribute = node.Attributes[attributeName];
			if (attribute == null)
			{
				return defaultValue;
			}

			return attribute.Value;
        }
        
        public static bool GetBooleanValue(XmlNode xmlNode, string nodeXPath)
        {
        	if (xmlNode == null)
            {
				throw new XmlException("Error getting boolean value '" + nodeXPath + 
					"' - the supplied node was null.");
			}

			// The start node is kept in parentNode because xmlNode is reassigned to the match, and
			// the error message needs the original node's name.
			XmlNode parentNode = xmlNode;
			xmlNode = parentNode.SelectSingleNode(nodeXPath);
			if (xmlNode == null)
			{
				throw new XmlException("Error getting boolean value '" + nodeXPath + 
					"' relative to the node '" + parentNode.Name + 
					"' - the node path doesn't exist.");
			}

			// Utils.ParseBool turns the text into a bool, so which strings count as true and what
			// happens with other text is decided there.
			return Utils.ParseBool(xmlNode.InnerText);
        }
       
		/// <summary>
		/// Returns bool? so a caller can pass null as the default and tell a missing node apart
		/// from one that reads false.
		/// </summary>
		public static bool? GetOptionalBooleanValue(XmlNode xmlNode, string nodeXPath, 
			bool? defaultValue)
        {
        	if (xmlNode == null)
            {
				throw new XmlException("Error getting boolean value '" + nodeXPath + 
					"' - the supplied node was null.");
			}

			xmlNode = xmlNode.SelectSingleNode(nodeXPath);
			if (xmlNode == null)
			{
				return defaultValue;
			}

			return Utils.ParseBool(xmlNode.InnerText);
        }

		public static bool GetBooleanAttributeValue(XmlNode xmlNode, string attributeName)
        {
        	// A null path means the attribute is read from xmlNode itself.
        	return GetBooleanAttributeValue(xmlNode, null, attributeName);
        }

		public static bool GetBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, 
			string attributeName)
        {
			if (xmlNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied node was null.");
			}

			// Only null skips the lookup; any other string, including an empty one, is run as
			// XPath against the node.
			if (nodeXPath != null)
			{
				XmlNode parentNode = xmlNode;
				xmlNode = parentNode.SelectSingleNode(nodeXPath);
				if (xmlNode == null)
				{
					throw new XmlException("Error getting xml attribute '" + attributeName + 
						"' from the path '" + nodeXPath + "' relative to the node '" + 
						parentNode.Name + "' - the node path doesn't exist.");
				}
			}

			XmlAttribute attribute = xmlNode.Attributes[attributeName];
			if (attribute == null)
			{
				throw new XmlException("Could not locate the attribute '" + attributeName + 
					"' for the element '" + xmlNode.Name + "'");
			}

			return Utils.ParseBool(attribute.Value);
        }

		public static bool? GetOptionalBooleanAttributeValue(XmlNode xmlNode,
			string attributeName, bool? defaultValue)
        {
        	return GetOptionalBooleanAttributeValue(xmlNode, null, attributeName, defaultValue);
        }

		public static bool? GetOptionalBooleanAttributeValue(XmlNode xmlNode, string nodeXPath, 
			string attributeName, bool? defaultValue)
        {
			if (xmlNode == null)
            {
				throw new XmlException("Error getting xml attribute '" + attributeName + 
					"' - the supplied node was null.");
			}

			// A path with no match gives the default, the same as a missing attribute.
			if (nodeXPath != null)
			{
				xmlNode = xmlNode.SelectSingleNode(nodeXPath);
				if (xmlNode == null)
				{
					return defaultValue;
				}
			}

			XmlAttribute attribute = xmlNode.Attributes[attributeName];
			if (attribute == null || attribute.Value == null)
			{
				return defaultValue;
			}

			return Utils.ParseBool(attribute.Value);
        }
        
        public static XmlElement PrependElement(XmlNode node, string elementName)
        {
        	// node.OwnerDocument is null when node is itself an XmlDocument, so adding at document
        	// level needs the overloads that take the document explicitly.
        	return PrependElement(node.OwnerDocument, node, elementName, null);
        }
        
        public static XmlElement PrependElement(XmlNode node, string elementName, 
        	string value)
        {
        	return PrependElement(node.OwnerDocument, node, elementName, value);
        }
        
        public static XmlElement PrependElement(XmlDocument xmldoc, XmlNode node, 
        	string elementName)
        {
        	return PrependElement(xmldoc, node, elementName, null);
        }
        
        public static XmlElement PrependElement(XmlDocument xmldoc, XmlNode node, 
        	string elementName, string value)
        {
        	// Setting InnerText stores the value as text, so a value of "<b>" is escaped on output
        	// instead of becoming a child element; a null value leaves the element empty.
        	XmlElement element = xmldoc.CreateElement(elementName);
        	if (value != null)
        	{
        		element.InnerText = value;
        	}
        	// PrependChild places the element before the current first child, whatever its type,
        	// so it lands ahead of any leading comment or text nodes as well.
        	node.PrependChild(element);
        	return element;
        }
        
        public static XmlElement AppendElement(XmlNode node, string elementName)
        {
        	return AppendElement(node.OwnerDocument, node, elementName, null);
        }
        
        public static XmlElement AppendElement(XmlNode node, string elementName, 
        	string value)
        {
        	return AppendElement(node.OwnerDocument, node, elementName, value);
        }
        
        public static XmlElement AppendElement(XmlDocument xmldoc, XmlNode node, 
        	string elementName)
        {
        	return AppendElement(xmldoc, node, elementName, null);
        }
        
        public static XmlElement AppendElement(XmlDocument xmldoc, XmlNode node, 
        	string elementName, string value)
        {
        	// xmldoc must be the document that owns node, because AppendChild rejects a node
        	// created by a different document.
        	XmlElement element = xmldoc.CreateElement(elementName);
        	if (value != null)
        	{
        		element.InnerText = value;
        	}
        	// AppendChild adds the element after the last existing child.
        	node.AppendChild(element);
        	return element;
        }
        
		public static XmlAttribute AppendElementAndAttribute(XmlNode node, 
			string elementName, string attributeName, string attributeValue)
		{
			return AppendElementAndAttribute(node.OwnerDocument, node, 
				elementName, attributeName, attributeValue);
		}

		public static XmlAttribute AppendElementAndAttribute(XmlDocument xmldoc, XmlNode node, 
			string elementName, string attributeName, string attributeValue)
		{
			// A new element is appended to node and given one attribute. The attribute is
			// returned, not the element, and the element is reachable through the attribute's
			// OwnerElement.
			XmlElement element = xmldoc.CreateElement(elementName);
			node.AppendChild(element);
			XmlAttribute attribute = xmldoc.CreateAttribute(attributeName);
			attribute.Value = attributeValue;
			element.Attributes.Append(attribute);
			return attribute;
		}

		public static XmlAttribute AppendAttribute(XmlNode node, string attributeName, string value)
		{
			return AppendAttribute(node.OwnerDocument, node, attributeName, value);
		}

		public static XmlAttribute AppendAttribute(XmlDocument xmldoc, XmlNode node, 
			string attributeName, string value)
		{
			// XmlAttributeCollection.Append replaces an attribute of the same name, so calling
			// this twice with one name leaves a single attribute holding the second value.
			XmlAttribute attribute = xmldoc.CreateAttribute(attributeName);
			attribute.Value = value;
			node.Attributes.Append(attribute);
			return attribute;
		}


		private static string CalculateHash(string xml)
		{
			// Encoding.Unicode gives UTF-16 little-endian bytes, so this hash will not equal a
			// hash taken over the raw bytes of a UTF-8 file. MD5.CalculateHash turns these bytes
			// into the returned string.
			byte[] bytes = Encoding.Unicode.GetBytes(xml);
			MD5 hasher = new MD5();
			return hasher.CalculateHash(bytes);
		}


        #region Element and attribute helpers

        /// <summary>
        /// Used by ElementIsTrue and AttributeIsTrue for a case-insensitive comparison.
        /// </summary>
        private static readonly string True = "true";

        public static XmlElement GetFirstChildByName(XmlNode parentNode, string sName, bool bThrowError = false)
        {
            // The first child is tested here because GetNextSiblingByName starts at the node after
            // the one it is given; the sibling scan runs only if the first child is not a matching
            // element.
            XmlNode parentSearchNode = parentNode.FirstChild;
            if (parentSearchNode != null)
            {
                if (parentSearchNode.NodeType != XmlNodeType.Element ||
                    parentSearchNode.Name != sName)
                {
                    parentSearchNode = GetNextSiblingByName(parentSearchNode, sName);
                }
            }
            // With bThrowError false a miss returns null; with true it becomes an XmlException
            // naming the missing element.
            if (bThrowError && parentSearchNode == null)
                throw new XmlException("Missing XML node: " + sName);
            return parentSearchNode as XmlElement;
        }

        /// <summary>
        /// Get the next sibling node by name.
        /// </summary>
        /// <param name="siblingNode"></param>
        /// <param name="sName"></param>
        /// <returns></returns>
        public static XmlElement GetNextSiblingByName(XmlNode siblingNode, string sName)
        {
            // A null or empty name means the starting node's own name, so
            // GetNextSiblingByName(item, null) finds the next <item> sibling and skips text,
            // comment and differently named nodes.
            if (sName == null || sName.Length == 0)
                sName = siblingNode.Name;
            XmlNode nextSibling = siblingNode.NextSibling;
            while (nextSibling != null)
            {
                if (nextSibling.NodeType == XmlNodeType.Element && nextSibling.Name == sName)
                {
                    break;
                }
                nextSibling = nextSibling.NextSibling;
            }
            // The loop leaves nextSibling null when nothing matches, so the result is null;
            // otherwise it is the matching element.
            return nextSibling as XmlElement;
        }

        /// <summary>
        /// Find the first child that has a particular name and has a particular attribute.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="sName"></param>
        /// <param name="sAttributeName"></param>
        /// <param name="sAttributeValue"></param>
        /// <param name="bThrowError"></param>
        /// <returns></returns>
        public static XmlElement GetFirstChildByAttribute(XmlNode parentNode, string sName,
          string sAttributeName, string sAttributeValue, bool bThrowError = false)
        {
            XmlNode parentSearchNode = parentNode.FirstChild;
            if (parentSearchNode != null)
            {
                // This is the same first-child test as in GetFirstChildByName; the else branch
                // adds the attribute check when the name already matches.
                if (parentSearchNode.NodeType != XmlNodeType.Element ||
                    parentSearchNode.Name != sName)
                {
                    parentSearchNode = GetNextSiblingByAttribute(parentSearchNode,
                      sName, sAttributeName, sAttributeValue);
                }
                else
                {
                    XmlElement parentSearchElement = parentSearchNode as XmlElement;
                    // HasAttribute is needed because GetAttribute returns "" for a missing
                    // attribute; without it, a search for an empty value would also match elements
                    // that lack the attribute.
                    if (!parentSearchElement.HasAttribute(sAttributeName) ||
                        parentSearchElement.GetAttribute(sAttributeName) != sAttributeValue)
                    {
                        parentSearchNode = GetNextSiblingByAttribute(parentSearchNode,
                          sName, sAttributeName, sAttributeValue);
                    }
                }
            }
            if (bThrowError && parentSearchNode == null)
                throw new XmlException("Missing XML node: " + sName);
            return parentSearchNode as XmlElement;
        }

        public static XmlElement GetNextSiblingByAttribute(XmlNode siblingNode, string sName,
          string sAttributeName, string sAttributeValue)
        {
            if (sName == null || sName.Length == 0)
                sName = siblingNode.Name;
            XmlNode nextSibling = siblingNode.NextSibling;
            while (nextSibling != null)
            {
                if (nextSibling.NodeType == XmlNodeType.Element && nextSibling.Name == sName)
                {
                    // Only elements reach this point, so the cast cannot yield null.
                    XmlElement nextSiblingElement = (nextSibling as XmlElement);
                    if (nextSiblingElement.HasAttribute(sAttributeName) &&
                        nextSiblingElement.GetAttribute(sAttributeName) == sAttributeValue)
                    {
                        break;
                    }
                }
                nextSibling = nextSibling.NextSibling;
            }
            return nextSibling as XmlElement;
        }

        public static void RemoveChildByName(XmlNode parentNode, string sName)
        {
            // Only the first matching direct child is removed; later children with the same name
            // stay.
            XmlNode parentSearchNode = parentNode.FirstChild;
            if (parentSearchNode != null)
            {
                if (parentSearchNode.NodeType != XmlNodeType.Element ||
                    parentSearchNode.Name != sName)
                {
                    parentSearchNode = GetNextSiblingByName(parentSearchNode, sName);
                }
            }
            // When no child matches, nothing is removed and no error is raised.
            if (parentSearchNode != null)
                parentNode.RemoveChild(parentSearchNode);
        }


        /// <summary>
        /// Find or create a node with a given name that is a child of the specified parent.
        /// </summary>
        public static XmlElement GetOrCreateChildNode(XmlElement parentNode, string sName)
        {
            // An existing child is returned unchanged; otherwise a new empty element is appended
            // as the last child, so repeated calls return the same node.
            XmlElement node = GetFirstChildByName(parentNode, sName);
            if (node == null)
            {
                node = parentNode.OwnerDocument.CreateElement(sName);
                parentNode.AppendChild(node);
            }
            return node;
        }

        public static XmlElement CreateElement(string sName, XmlElement parentNode)
        {
            XmlElement newNode = parentNode.OwnerDocument.CreateElement(sName);
            // InsertBefore with a null reference node inserts at the end, so this appends like
            // AppendChild.
            parentNode.InsertBefore(newNode, null);
            return newNode;
        }

        public static XmlAttribute CreateAttribute(string sName, XmlElement parentNode)
        {
            XmlAttribute newAttribute = parentNode.OwnerDocument.CreateAttribute(sName);
            // The attribute is added with an empty value, and it replaces any attribute of the
            // same name, as in AppendAttribute.
            parentNode.Attributes.Append(newAttribute);
            return newAttribute;
        }

        public static int GetAttributeValue(XmlElement element, string attributeName, int defaultValue)
        {
            int value = defaultValue;
            // GetAttribute returns "" for a missing attribute as well as an empty one, so both
            // keep the default.
            string sAttribute = element.GetAttribute(attributeName);
            if (sAttribute.Length != 0)
                int.TryParse(element.GetAttribute(attributeName), out value);
            return value;
        }

        public static bool GetAttributeValue(XmlElement element, string attributeName, bool defaultValue)
        {
            bool bValue = defaultValue;
            string sAttribute = element.GetAttribute(attributeName);
            if (sAttribute.Length != 0)
                bValue = sAttribute.StartsWith("t", true, null);
            return bValue;
        }
        public static string GetAttributeValue(XmlElement element, string attributeName,
          string defaultValue = "")
        {
            // HasAttribute separates absent from empty, so an attribute written as name="" returns
            // "" instead of the default.
            if (!element.HasAttribute(attributeName))
                return defaultValue;
            return element.GetAttribute(attributeName);
        }

        public static decimal GetAttributeValue(XmlElement element, string attributeName, decimal defaultValue)
        {
            if (!element.HasAttribute(attributeName))
                return defaultValue;
            // Convert.ToDecimal parses with the current culture's separators, and non-numeric text
            // throws FormatException.
            return Convert.ToDecimal(element.GetAttribute(attributeName));
        }
        public static string GetElementValue(XmlElement parent, string elementName, string defaultValue)
        {
            // Searches direct children by name, not by XPath; an empty element yields "" instead
            // of the default.
            XmlElement element = GetFirstChildByName(parent, elementName);
            if (element != null)
                return element.InnerText;
            return defaultValue;
        }

        public static int GetElementValue(XmlElement parent, string elementName, int defaultValue)
        {
            XmlElement element = GetFirstChildByName(parent, elementName);
            if (element != null)
            {
                int value;
                int.TryParse(element.InnerText, out value);
                return value;
            }
            return defaultValue;
        }
        public static bool GetElementValue(XmlElement parent, string elementName, bool defaultValue)
        {
            XmlElement element = GetFirstChildByName(parent, elementName);
            if (element != null)
                return (element.InnerText.StartsWith("t", true, null) ||
                  element.InnerText.StartsWith("y", true, null) ||
                  element.InnerText.StartsWith("T", true, null) ||
                  element.InnerText.StartsWith("Y", true, null)
                  );
            return defaultValue;
        }
        public static bool ElementIsTrue(XmlElement element)
        {
            string sBool = element.InnerText;
            // The whole text must match "true", ignoring case under the current culture, so "TRUE"
            // gives true but "yes", "1" or " true " with spaces give false.
            return string.Equals(sBool, True, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool AttributeIsTrue(XmlElement element, string name, bool defaultValue)
        {
            // The default is used only when the attribute is absent; a present attribute with any
            // text other than "true" gives false.
            if (!element.HasAttribute(name))
                return defaultValue;
            string sBool = element.GetAttribute(name);
            return string.Equals(sBool, True, StringComparison.CurrentCultureIgnoreCase);
        }


        #endregion Element and attribute helpers
    }
}
