// Stand-in for Microsoft.Web.Administration (IIS's configuration API): keeps pools, sites, applications and settings in one XML file on this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The server's configuration, read from the XML file that the appSetting "ApplicationHostConfig"
    /// names (relative to the program's folder; "applicationHost.config" when unset) and written back
    /// by CommitChanges.
    /// </summary>
    public class ServerManager : IDisposable
    {
        private readonly string m_path;
        private readonly XmlDocument m_doc = new XmlDocument();

        public ServerManager()
        {
            // The file comes from an appSetting resolved against the program's folder in this
            // stub, unlike the real ServerManager, which opens the machine's own IIS
            // applicationHost.config.
            string file = ConfigurationManager.AppSettings["ApplicationHostConfig"];
            m_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(file) ? "applicationHost.config" : file);
            if (File.Exists(m_path))
                m_doc.Load(m_path);
            else
                m_doc.LoadXml("<configuration><system.applicationHost><applicationPools /><sites /></system.applicationHost></configuration>");
            XmlElement host = m_doc.DocumentElement["system.applicationHost"];
            ApplicationPools = new ApplicationPoolCollection(host["applicationPools"]);
            Sites = new SiteCollection(host["sites"]);
        }

        public ApplicationPoolCollection ApplicationPools { get; private set; }

        public SiteCollection Sites { get; private set; }

        public void CommitChanges()
        {
            m_doc.Save(m_path);
        }

        /// <summary>Server-wide settings; a location path puts them under &lt;location path="site/app"&gt;.</summary>
        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(m_doc.DocumentElement, null);
        }

        /// <summary>A site's own settings, kept as its &lt;location&gt; and removed with the site.</summary>
        public Configuration GetWebConfiguration(string siteName)
        {
            // Unlike IIS, which reads a site's web.config files, this stub keeps the site's
            // settings in the same XML file as the server configuration.
            return new Configuration(m_doc.DocumentElement, siteName);
        }

        /// <summary>
        /// Does nothing in this stub; as with the real class, changes not passed to CommitChanges
        /// are not saved.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        private readonly XmlElement m_root;
        private readonly string m_location;

        internal Configuration(XmlElement root, string location)
        {
            m_root = root;
            m_location = location;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, m_location);
        }

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XmlElement parent = m_root;
            if (!string.IsNullOrEmpty(locationPath))
                parent = ConfigurationElement.Child(parent, "location", "path", locationPath, true);
            // Each missing element on the path is created here, so an unknown section name yields
            // an empty section, whereas the real API throws for sections its schema does not
            // declare.
            foreach (string name in sectionPath.Split('/'))
                parent = ConfigurationElement.Child(parent, name, null, null, true);
            return new ConfigurationSection(parent);
        }
    }

    public class ConfigurationElement
    {
        internal readonly XmlElement m_element;

        internal ConfigurationElement(XmlElement element)
        {
            m_element = element;
        }

        /// <summary>An attribute's text, or null when it is not set.</summary>
        public object this[string attributeName]
        {
            // Values come back as the stored text or null, unlike the real API, which returns
            // schema-typed values and falls back to schema defaults for unset attributes.
            get { return m_element.HasAttribute(attributeName) ? m_element.GetAttribute(attributeName) : null; }
            set
            {
                if (value == null)
                    m_element.RemoveAttribute(attributeName);
                else
                    m_element.SetAttribute(attributeName, value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            return new ConfigurationElementCollection(Child(m_element, collectionName, null, null, true));
        }

        internal bool GetBool(string attributeName)
        {
            return "true".Equals(this[attributeName]);
        }

        /// <summary>The first child element named <paramref name="name"/> (with attribute = value when given), created when asked.</summary>
        internal static XmlElement Child(XmlElement parent, string name, string attribute, string value, bool create)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement e = node as XmlElement;
                if (e != null && e.Name == name && (attribute == null || e.GetAttribute(attribute) == value))
                    return e;
            }
            if (!create)
                return null;
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            if (attribute != null)
                child.SetAttribute(attribute, value);
            parent.AppendChild(child);
            return child;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XmlElement element) : base(element)
        {
        }
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XmlElement element) : base(element)
        {
        }

        /// <summary>A new element, not yet in the collection.</summary>
        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement(m_element.OwnerDocument.CreateElement(elementTagName));
        }

        public void AddAt(int index, ConfigurationElement element)
        {
            List<XmlElement> items = Items();
            m_element.InsertBefore(element.m_element, index < items.Count ? items[index] : null);
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            foreach (XmlElement e in Items())
                yield return new ConfigurationElement(e);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal List<XmlElement> Items()
        {
            List<XmlElement> items = new List<XmlElement>();
            foreach (XmlNode node in m_element.ChildNodes)
                if (node is XmlElement)
                    items.Add((XmlElement)node);
            return items;
        }
    }

    public class ApplicationPoolCollection : ConfigurationElementCollection
    {
        internal ApplicationPoolCollection(XmlElement element) : base(element)
        {
        }

        /// <summary>The pool of that name, or null.</summary>
        public ApplicationPool this[string name]
        {
            get
            {
                XmlElement e = Child(m_element, "add", "name", name, false);
                return e == null ? null : new ApplicationPool(e);
            }
        }

        public ApplicationPool Add(string name)
        {
            XmlElement e = m_element.OwnerDocument.CreateElement("add");
            e.SetAttribute("name", name);
            m_element.AppendChild(e);
            return new ApplicationPool(e);
        }

        public void Remove(ApplicationPool element)
        {
            m_element.RemoveChild(element.m_element);
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XmlElement element) : base(element)
        {
        }

        public bool AutoStart
        {
            // An unset autoStart reads false in this stub, whereas the IIS schema default for an
            // application pool is true.
            get { return GetBool("autoStart"); }
            set { this["autoStart"] = value; }
        }

        public bool Enable32BitAppOnWin64
        {
            get { return GetBool("enable32BitAppOnWin64"); }
            set { this["enable32BitAppOnWin64"] = value; }
        }
    }

    public class SiteCollection : ConfigurationElementCollection
    {
        internal SiteCollection(XmlElement element) : base(element)
        {
        }

        /// <summary>The site of that name, or null.</summary>
        public Site this[string name]
        {
            get
            {
                XmlElement e = Child(m_element, "site", "name", name, false);
                return e == null ? null : new Site(e);
            }
        }

        /// <summary>A site with the next free id, its root application at <paramref name="physicalPath"/> and an http binding on <paramref name="port"/>.</summary>
        public Site Add(string name, string physicalPath, int port)
        {
            int id = 0;
            foreach (XmlElement s in Items())
                id = Math.Max(id, int.Parse("0" + s.GetAttribute("id"), CultureInfo.InvariantCulture));
            XmlElement e = m_element.OwnerDocument.CreateElement("site");
            e.SetAttribute("name", name);
            e.SetAttribute("id", (id + 1).ToString(CultureInfo.InvariantCulture));
            m_element.AppendChild(e);
            Site site = new Site(e);
            site.Applications.Add("/", physicalPath);
            Child(Child(e, "bindings", null, null, true), "binding", "protocol", "http", true)
                .SetAttribute("bindingInformation", string.Format(CultureInfo.InvariantCulture, "*:{0}:", port));
            return site;
        }

        /// <summary>Removes the site with its applications and the settings kept for its locations.</summary>
        public void Remove(Site element)
        {
            string name = element.Name;
            m_element.RemoveChild(element.m_element);
            XmlElement root = m_element.OwnerDocument.DocumentElement;
            foreach (XmlNode node in root.SelectNodes("location"))
            {
                string path = ((XmlElement)node).GetAttribute("path");
                if (path == name || path.StartsWith(name + "/", StringComparison.Ordinal))
                    root.RemoveChild(node);
            }
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(XmlElement element) : base(element)
        {
            Applications = new ApplicationCollection(element);
        }

        public string Name
        {
            get { return (string)this["name"]; }
        }

        public bool ServerAutoStart
        {
            // An unset serverAutoStart reads false in this stub, whereas the IIS schema default
            // for a site is true.
            get { return GetBool("serverAutoStart"); }
            set { this["serverAutoStart"] = value; }
        }

        public ApplicationCollection Applications { get; private set; }
    }

    public class ApplicationCollection : ConfigurationElementCollection
    {
        internal ApplicationCollection(XmlElement site) : base(site)
        {
        }

        public Application this[int index]
        {
            get { return new Application(Apps()[index]); }
        }

        /// <summary>The application at that path (e.g. "/name"), or null.</summary>
        public Application this[string path]
        {
            get
            {
                XmlElement e = Child(m_element, "application", "path", path, false);
                return e == null ? null : new Application(e);
            }
        }

        public Application Add(string path, string physicalPath)
        {
            XmlElement e = m_element.OwnerDocument.CreateElement("application");
            e.SetAttribute("path", path);
            Child(e, "virtualDirectory", "path", "/", true).SetAttribute("physicalPath", physicalPath);
            List<XmlElement> apps = Apps();
            m_element.InsertAfter(e, apps.Count > 0 ? apps[apps.Count - 1] : null);
            return new Application(e);
        }

        public void Remove(Application element)
        {
            m_element.RemoveChild(element.m_element);
        }

        private List<XmlElement> Apps()
        {
            return Items().FindAll(e => e.Name == "application");
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XmlElement element) : base(element)
        {
        }

        public string ApplicationPoolName
        {
            get { return (string)this["applicationPool"]; }
            set { this["applicationPool"] = value; }
        }
    }
}
