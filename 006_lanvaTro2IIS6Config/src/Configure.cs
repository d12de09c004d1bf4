/*
 * Registers a set of ASP.NET folders with the local IIS metabase through ADSI
 * (System.DirectoryServices), and reports or removes that registration. On version 5.2 it first
 * adds a named application pool. Then, if the machine supports more than one site, it creates a
 * dedicated site whose ROOT holds the four virtual directories; otherwise it adds them under the
 * default site "1". Installed, Install and Uninstall all branch on the same two OS helpers, so a
 * check looks where an install on the same machine would have written. Most metabase calls sit in
 * try blocks whose failures are dropped or turned into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.DirectoryServices;

namespace lanvaTro2IIS6Config
{
    public class Configure
    {
        #region Constants

        /// <summary>
        /// Pool name and site name are the same text. ConfigureVirtualDirectory assigns
        /// c_appPoolName as AppPoolId and CreateWebsite assigns c_websiteName, so both point at the
        /// pool CreateApplicationPool adds.
        /// </summary>
        const string c_appPoolName = "findIT S2";
        const string c_websiteName = "findIT S2";
        /// <summary>
        /// The four application folders. Each is registered only if it exists as a subfolder of
        /// "&lt;install path&gt;\website", and each becomes a virtual directory of the same name.
        /// </summary>
        const string c_appName1 = "lanvaTro2Site"; // public site
        const string c_appName2 = "lanvaTro2Service"; // admin site
        const string c_appName3 = "USAddressingWebService"; // us pc data
        const string c_appName4 = "valsaDex"; // global pc data
        /// <summary>
        /// ADSI paths into the local metabase. W3SVC children are sites keyed by numeric id, and
        /// site "1" is the default site whose ROOT receives the virtual directories when separate
        /// sites are not used.
        /// </summary>
        const string c_iisRoot = "IIS://localhost/W3SVC";
        const string c_applicationPoolsRoot = "IIS://localhost/W3SVC/AppPools";
        const string c_defaultWebsiteRoot = "IIS://localhost/W3SVC/1/ROOT";
        const string c_defaultWebsite = "1";

        #endregion

        /// <summary>
        /// Accepts only major version 5 (Windows 2000 = 5.0, XP = 5.1, Server 2003 and XP x64 =
        /// 5.2). Any other version throws before any metabase work, and Program reports that as a
        /// general error with a stack trace.
        /// </summary>
        public Configure()
        {
            // require Windows 2000/XP/2003
            if (Environment.OSVersion.Version.Major != 5)
            {
                throw new Exception("This can only be executed on Windows 2000/XP/2003 machines");
            }
        }

        #region Public Methods

        /// <summary>
        /// Returns true only when every expected item is found. With separate sites it checks the
        /// pool and the named site, but not the directories inside it. On the default site it
        /// checks the public, service and global directories, and the US directory only when the
        /// registry Features value contains "ADD". A missing findIT S2 registry key throws rather
        /// than returning false.
        /// </summary>
        public bool Installed()
        {
            // check the app pool
            if (AreApplicationPoolsAvailable())
            {
                if (!FindApplicationPool())
                    return false;
            }

            // check the website
            if (AreMultipleWebsitesAvailable())
            {
                if (!FindWebsite())
                    return false;
            }
            else
            {
                // public site
                if (!FindVirtualDirectory(c_appName1))
                    return false;

                // service
                if (!FindVirtualDirectory(c_appName2))
                    return false;

                // get the features we should be checking for
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\findIT S2");
                // The 32-bit view under Wow6432Node is tried first, so a 32-bit install on 64-bit
                // Windows is found; the native path is the fallback.
                if (key == null)
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\findIT S2");
                if (key == null)
                    throw new Exception("Unable to open findIT S2 registry key");

                string features = (string)key.GetValue("Features");
                if (features != null)
                {
                    // Contains is a substring test, so any Features text holding "ADD" anywhere,
                    // such as "CORE,ADD", requires the US directory.
                    if (features.Contains("ADD") && !FindVirtualDirectory(c_appName3))
                        return false;
                }

                if (!FindVirtualDirectory(c_appName4))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The pool is created before any directory or site, so the AppPoolId written during
        /// configuration names a pool that already exists. Folders missing under the path are
        /// skipped without error, so which directories get made depends on what was deployed.
        /// </summary>
        public void Install(string path, int port, bool isDynamicsInstall)
        {
            // Every virtual directory target is a subfolder of "<path>\website". For example,
            // "C:\App" becomes "C:\App\website\lanvaTro2Site".
            path = Path.Combine(path, "website");

            // add the application pool
            if (AreApplicationPoolsAvailable())
                CreateApplicationPool();

            // create the IIS web site entries
            if (AreMultipleWebsitesAvailable())
            {
                // Unlike the default-site branch, errors while creating the site are not caught
                // here and propagate to the caller.
                CreateWebsite(path, port, isDynamicsInstall);
            }
            else
            {
                // set the virtual directory in IIS
                CreateVirtualDirectory(path, c_appName1, false, isDynamicsInstall); // public site
                // The third argument marks a service (default document Service1.asmx) and the
                // fourth turns on Windows authentication. The two data directories always use
                // anonymous access.
                CreateVirtualDirectory(path, c_appName2, true, isDynamicsInstall); // service
                CreateVirtualDirectory(path, c_appName3, true, false); // us pc data
                CreateVirtualDirectory(path, c_appName4, true, false); // global pc data
            }
        }

        /// <summary>
        /// Runs in the reverse order of Install: sites or directories are removed first, then the
        /// pool. Removal errors in the helpers are ignored, so a directory or pool that is already
        /// gone does not stop the rest.
        /// </summary>
        public void Uninstall()
        {
            // remove the IIS web site entries
            if (AreMultipleWebsitesAvailable())
            {
                DeleteWebsite();
            }
            else
            {
                DeleteVirtualDirectory(c_appName1); // public site
                DeleteVirtualDirectory(c_appName2); // service
                DeleteVirtualDirectory(c_appName3); // us pc data
                DeleteVirtualDirectory(c_appName4); // global pc data
            }

            // remove the pool
            if (AreApplicationPoolsAvailable())
                DeleteApplicationPool();
        }

        #endregion

        #region Application Pools

        /// <summary>
        /// DirectoryEntries.Find throws when no child of that name and class exists. Reaching the
        /// return therefore means the pool was found, and the catch maps absence, or any other
        /// metabase error, to false.
        /// </summary>
        private bool FindApplicationPool()
        {
            try
            {
                using (DirectoryEntry iisRoot = new DirectoryEntry(c_applicationPoolsRoot))
                {
                    using (DirectoryEntry pool = iisRoot.Children.Find(c_appPoolName, "IIsApplicationPool"))
                        return true;
                }
            }
            catch (Exception /* e */)
            {
                return false;
            }
        }

        /// <summary>
        /// The new pool entry is committed before its parent. Any failure here is ignored, so
        /// Install goes on to site and directory creation even if the pool could not be added.
        /// </summary>
        private void CreateApplicationPool()
        {
            try
            {
                using (DirectoryEntry entries = new DirectoryEntry(c_applicationPoolsRoot))
                {
                    using (DirectoryEntry poolDir = entries.Children.Add(c_appPoolName, "IIsApplicationPool"))
                    {
                        poolDir.CommitChanges();
                        entries.CommitChanges();
                    }
                }
            }
            catch (Exception /* e */)
            {
            }
        }

        /// <summary>
        /// Binds to the pool by its full ADSI path so it can be handed to Children.Remove on the
        /// AppPools container; any failure, such as a missing pool, is ignored.
        /// </summary>
        private void DeleteApplicationPool()
        {
            try
            {
                using (DirectoryEntry appPool = new DirectoryEntry(c_applicationPoolsRoot))
                {
                    string sPath = "IIS://localhost/W3SVC/AppPools/" + c_appPoolName;
                    using (DirectoryEntry child = new DirectoryEntry(sPath))
                    {
                        appPool.Children.Remove(child);
                        appPool.CommitChanges();
                    }
                }
            }
            catch (Exception /* e */)
            {
            }
        }

        #endregion

        #region Websites

        /// <summary>
        /// Success means FindNamedWebsite returned a ROOT entry. That helper throws when no site's
        /// ServerComment equals the name, which becomes false here.
        /// </summary>
        private bool FindWebsite()
        {
            try
            {
                using (DirectoryEntry iisRoot = new DirectoryEntry(c_iisRoot))
                {
                    string siteId = null;
                    using (DirectoryEntry root = FindNamedWebsite(iisRoot, c_websiteName, out siteId))
                        return true;
                }
            }
            catch (Exception /* e */)
            {
                return false;
            }
        }

        /// <summary>
        /// CreateNewSite receives the description, a bindings array and the root folder. The
        /// binding ":{port}:" leaves IP and host header empty, so port 8080 gives ":8080:". The
        /// returned id, such as 2, names the new IIsWebServer child. Its ROOT then receives the
        /// four virtual directories before all three levels are committed and the site is started.
        /// </summary>
        private void CreateWebsite(string path, int port, bool isDynamicsInstall)
        {
            using (DirectoryEntry iisRoot = new DirectoryEntry(c_iisRoot))
            {
                string info = string.Format(":{0}:", port);
                object[] parms = new object[] { c_websiteName, new object[] { info }, path };

                // create the new website. the CreateNewSite function
                // adds an IIS web server object with a given metabase
                // path. the return value is the website's id
                string siteId = ((int)iisRoot.Invoke("CreateNewSite", parms)).ToString();
                using (DirectoryEntry site = iisRoot.Children.Find(siteId, "IIsWebServer"))
                {
                    using (DirectoryEntry root = site.Children.Find("ROOT", @"IIsWebVirtualDir"))
                    {
                        // set the site description and pool
                        root.Properties["AppFriendlyName"][0] = c_websiteName;
                        // AppPoolId uses c_websiteName, whose text equals c_appPoolName, so the
                        // root runs in the pool that CreateApplicationPool made.
                        root.Properties["AppPoolId"][0] = c_websiteName;

                        // set the virtual directory in IIS
                        CreateVirtualDirectory(root, siteId, path, c_appName1, false, isDynamicsInstall); // public site
                        CreateVirtualDirectory(root, siteId, path, c_appName2, true, isDynamicsInstall); // service
                        CreateVirtualDirectory(root, siteId, path, c_appName3, true, false); // us pc data
                        CreateVirtualDirectory(root, siteId, path, c_appName4, true, false); // global pc data

                        // Commits go from the innermost entry outwards, after each child directory
                        // has already committed itself in CreateVirtualDirectory.
                        root.CommitChanges();
                        site.CommitChanges();
                        iisRoot.CommitChanges();
                    }

                    // start website
                    site.Invoke("Start", null);
                }
            }
        }

        /// <summary>
        /// Identifies the site by the AppFriendlyName that CreateWebsite set on its ROOT, not by
        /// ServerComment as FindNamedWebsite does, and removes each site whose name matches. Errors
        /// outside the inner try propagate to Uninstall.
        /// </summary>
        private void DeleteWebsite()
        {
            using (DirectoryEntry iisRoot = new DirectoryEntry(c_iisRoot))
            {
                // loop through all subentries
		        foreach (DirectoryEntry site in iisRoot.Children)
		        {
                    // skip any entries that aren't websites
                    if (site.SchemaClassName != "IIsWebServer")
                        continue;

                    // check if we belong to the given site.
                    try
                    {
                        using (DirectoryEntry root = site.Children.Find("ROOT", "IIsWebVirtualDir"))
                        {
                            object friendlyName = root.InvokeGet("AppFriendlyName");
                            // A null property value compares unequal to the site name, so such
                            // sites are kept as well.
                            string name = friendlyName == null ? null : friendlyName.ToString();
			            if (name != c_websiteName)
				            continue;
                        }
                    }
                    catch (Exception /* e */)
                    {
                        // Sites without a readable ROOT name are not ours and are skipped.
                        continue;
                    }

                    // remove the website
                    iisRoot.Children.Remove(site);
                }
            }
        }

        #endregion

        #region Virtual Directories on default web site

        /// <summary>
        /// Looks only under the default site's ROOT, so this overload does not see directories
        /// under a separately created site.
        /// </summary>
        private bool FindVirtualDirectory(string name)
        {
            try
            {
                using (DirectoryEntry website = new DirectoryEntry(c_defaultWebsiteRoot))
                {
                    using (DirectoryEntry vdir = website.Children.Find(name, "IIsWebVirtualDir"))
                        return true;
                }
            }
            catch (Exception /* e */)
            {
                return false;
            }
        }

        #endregion

        #region Virtual Directories on other web sites

        /// <summary>
        /// Resolves the site through FindNamedWebsite, so a missing site and a missing directory
        /// both come back as false.
        /// </summary>
        private bool FindVirtualDirectory(string website, string name)
        {
            try
            {
                using (DirectoryEntry iisRoot = new DirectoryEntry(c_iisRoot))
                {
                    string siteId = null;
                    using (DirectoryEntry root = FindNamedWebsite(iisRoot, website, out siteId))
                    {
                        using (DirectoryEntry vdir = root.Children.Find(name, "IIsWebVirtualDir"))
                            return true;
                    }
                }
            }
            catch (Exception /* e */)
            {
                return false;
            }
        }

        #endregion

        #region Virtual Directory main methods

        /// <summary>
        /// Default-site variant: it checks the folder, binds to the ROOT of site "1" and passes id
        /// "1". Errors are ignored, so one failing directory does not stop the rest of Install.
        /// </summary>
        private void CreateVirtualDirectory(string path, string name, bool service, bool windowsAuth)
        {
            string targetPath = Path.Combine(path, name);

            // check if the directory exists
            if (!Directory.Exists(targetPath))
                return;

            try
            {
                using (DirectoryEntry siteRoot = new DirectoryEntry(c_defaultWebsiteRoot))
                {
                    CreateVirtualDirectory(siteRoot, c_defaultWebsite, path, name, service, windowsAuth);
                    siteRoot.CommitChanges();
                }
            }
            catch (Exception /* e */)
            {
            }
        }

        /// <summary>
        /// Named-site variant: it finds the site by ServerComment and uses that site's numeric id
        /// for AppRoot. When the site is absent, FindNamedWebsite throws and nothing is created.
        /// </summary>
        private void CreateVirtualDirectory(string website, string path, string name, bool service, bool windowsAuth)
        {
            string targetPath = Path.Combine(path, name);

            // check if the directory exists
            if (!Directory.Exists(targetPath))
                return;

            try
            {
                using (DirectoryEntry iisRoot = new DirectoryEntry(c_iisRoot))
                {
                    string siteId = null;
                    using (DirectoryEntry root = FindNamedWebsite(iisRoot, website, out siteId))
                    {
                        CreateVirtualDirectory(root, siteId, path, name, service, windowsAuth);
                        root.CommitChanges();
                        iisRoot.CommitChanges();
                    }

                }
            }
            catch (Exception /* e */)
            {
            }
        }

        /// <summary>
        /// Builds the child's full ADSI path under the default site's ROOT to get an entry that
        /// Children.Remove accepts. A name that is not present raises an error, which is ignored.
        /// </summary>
        private void DeleteVirtualDirectory(string name)
        {
            try
            {
                using (DirectoryEntry siteRoot = new DirectoryEntry(c_defaultWebsiteRoot))
                {
                    string sPath = "IIS://localhost/W3SVC/1/ROOT/" + name;
                    using (DirectoryEntry child = new DirectoryEntry(sPath))
                    {
                        siteRoot.Children.Remove(child);
                        siteRoot.CommitChanges();
                    }
                }
            }
            catch (Exception /* e */)
            {
            }
        }

        /// <summary>
        /// Works like the default-site removal, but builds the child path from the Path of the ROOT
        /// entry returned by FindNamedWebsite plus "/" and the name.
        /// </summary>
        private void DeleteVirtualDirectory(string website, string name)
        {
            try
            {
                using (DirectoryEntry iisRoot = new DirectoryEntry(c_iisRoot))
                {
                    string siteId = null;
                    using (DirectoryEntry root = FindNamedWebsite(iisRoot, website, out siteId))
                    {
                        string sPath = root.Path + "/" + name;
                        using (DirectoryEntry child = new DirectoryEntry(sPath))
                        {
                            root.Children.Remove(child);
                            root.CommitChanges();
                            iisRoot.CommitChanges();
                        }
                    }
                }
            }
            catch (Exception /* e */)
            {
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// True only for version 5.2 with a ProductName that lacks "XP". XP x64, which is also 5.2,
        /// and versions 5.0 and 5.1 therefore use the default site.
        /// </summary>
        private bool AreMultipleWebsitesAvailable()
        {
            // check if we're running on XP (don't support multiple websites).
            if (Environment.OSVersion.Version.Minor == 2)
            {
                RegistryKey root = Registry.LocalMachine;
                RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                string product_name = (string)key.GetValue("ProductName");
                if (!product_name.Contains("XP"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Within the major-5 range enforced by the constructor, minor version 2 means 5.2. It is
        /// the only version where pool creation, lookup and the AppPoolId setting run.
        /// </summary>
        private bool AreApplicationPoolsAvailable()
        {
            return Environment.OSVersion.Version.Minor == 2;
        }

        /// <summary>
        /// Scans site entries for a ServerComment equal to name and returns that site's ROOT
        /// directory, which the caller must dispose. siteId receives the site's metabase key, such
        /// as "2". Entries whose ServerComment cannot be read are skipped. When nothing matches it
        /// throws, and the callers' catch blocks turn that into false or a skipped step.
        /// </summary>
        private DirectoryEntry FindNamedWebsite(DirectoryEntry iisRoot, string name, out string siteId)
        {
            siteId = null;

            foreach (DirectoryEntry entry in iisRoot.Children)
            {
                if (entry.SchemaClassName == "IIsWebServer")
                {
    				try
	    			{
		    			if (entry.InvokeGet("ServerComment").ToString() == name)
			    		{
                            DirectoryEntry virtdir = entry.Children.Find("ROOT", @"IIsWebVirtualDir");
                            siteId = entry.Name;
                            return virtdir;
				    	}
                    }
				    catch (Exception /* e */)
				    {
				    }
                }
            }

            // not found
            throw new Exception("Cannot find named website");
        }

        /// <summary>
        /// Adds the directory under the given ROOT and commits only that directory; the caller
        /// commits the parent afterwards. The folder check is repeated because CreateWebsite calls
        /// this overload directly.
        /// </summary>
        private void CreateVirtualDirectory(DirectoryEntry siteRoot, string siteId, string path, string name, bool service, bool windowsAuth)
        {
            string targetPath = Path.Combine(path, name);

            // check if the directory exists
            if (!Directory.Exists(targetPath))
                return;

            try
            {
                using (DirectoryEntry virtdir = siteRoot.Children.Add(name, @"IIsWebVirtualDir"))
                {
                    ConfigureVirtualDirectory(virtdir, siteId, targetPath, name, service, windowsAuth);
                    virtdir.CommitChanges();
                }
            }
            catch (Exception /* e */)
            {
            }
        }

        /// <summary>
        /// Allows script and read access but not execute or write, names the application after the
        /// directory and points Path at the physical folder. Each property is written at index 0.
        /// </summary>
        private void ConfigureVirtualDirectory(DirectoryEntry virtdir, string siteId, string targetPath, string name, bool service, bool windowsAuth)
        {
            virtdir.Properties["AccessExecute"][0] = false;
            virtdir.Properties["AccessScript"][0] = true;
            virtdir.Properties["AccessRead"][0] = true;
            virtdir.Properties["AccessWrite"][0] = false;
            virtdir.Properties["AppFriendlyName"][0] = name;
            virtdir.Properties["AppIsolated"][0] = 2;

            // if we were able to set up an application pool, use it.
            if (AreApplicationPoolsAvailable())
                virtdir.Properties["AppPoolId"][0] = c_appPoolName;

            // AppRoot must match the metabase location. For example, site "1" and name
            // "lanvaTro2Site" give "/LM/W3SVC/1/ROOT/lanvaTro2Site".
            virtdir.Properties["AppRoot"][0] = "/LM/W3SVC/" + siteId + "/ROOT/" + name;

            // Windows authentication here means NTLM only, with anonymous and basic off; otherwise
            // access is anonymous only.
            if (windowsAuth)
            {
                virtdir.Properties["AuthAnonymous"][0] = false;
                virtdir.Properties["AuthBasic"][0] = false;
                virtdir.Properties["AuthNTLM"][0] = true;
            }
            else
            {
                virtdir.Properties["AuthAnonymous"][0] = true;
                virtdir.Properties["AuthBasic"][0] = false;
                virtdir.Properties["AuthNTLM"][0] = false;
            }
            // Services open on Service1.asmx and sites on Default.aspx.
            virtdir.Properties["DefaultDoc"][0] = service ? "Service1.asmx" : "Default.aspx";
            virtdir.Properties["EnableDirBrowsing"][0] = false;
            virtdir.Properties["Path"][0] = targetPath;
        }

        #endregion
    }
}
