#region Using directives

using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.Administration;

#endregion

namespace lanvaTro2IIS7Config
{
	/// <summary>
	/// This class configures IIS7 for findIT S2.
	/// </summary>
	public class Configure
	{
        // application pool names

        private const string c_appPoolName = "findIT S2";
        private const string c_appPoolNameAddressing = "findIT S2 Addressing";

        // website names

        private const string c_websiteName = "findIT S2";

        // application names

        private const string c_appName1 = "lanvaTro2Site";
        private const string c_appName2 = "lanvaTro2Service";
        private const string c_appName3 = "USAddressingWebService";
        private const string c_appName4 = "valsaDex";

        /// <summary>
		/// Configures IIS7 for findIT S2.
		/// </summary>
		public Configure()
		{
			// Major version 6 is the first with IIS7 and the Microsoft.Web.Administration API.
			if (Environment.OSVersion.Version.Major < 6)
			{
				throw new Exception("This can only be executed on Windows Vista/2008/7 machines");
			}
		}

		/// <summary>
		/// Tell the caller whether the site has already been installed.
		/// </summary>
		/// <returns></returns>
		public bool Installed()
		{
			// Connect to the local IIS Server:
			using (ServerManager serverManager = new ServerManager())
			{
                ApplicationPool appPool = serverManager.ApplicationPools[c_appPoolName];
                ApplicationPool appPoolAddressing = serverManager.ApplicationPools[c_appPoolNameAddressing];
				Site website = serverManager.Sites[c_websiteName];
				// All three must exist to count as installed. A partial install with only one pool
				// reports false.
				return (appPool != null && appPoolAddressing != null && website != null);
			}
		}

		/// <summary>
		/// Install the application pool and website.
		/// </summary>
		/// <param name="path">The path to the website.</param>
		/// <param name="port">The port number on which the site is to be exposed.</param>
		/// <param name="b32">Run as 32 or 64 bit.</param>
		/// <param name="isDynamicsInstall">if set to <c>true</c> [is dynamics install].</param>
		public void Install(string path, int port, bool b32, bool isDynamicsInstall)
		{
		    // Every application directory is expected under "<path>\website". For example, C:\App
		    // gives C:\App\website\lanvaTro2Site.
		    path = Path.Combine(path, "website");

			// Connect to the local IIS Server:
			using (ServerManager serverManager = new ServerManager())
			{
                // create
				CreateApplicationPool(serverManager, b32);
				CreateWebsite(serverManager, path, port, isDynamicsInstall);
				// The site must be committed before AddDefaultDocs runs, because
				// GetWebConfiguration looks the site up by name and a site only added in memory
				// may not be found there.
				serverManager.CommitChanges();
				AddDefaultDocs(serverManager);
				serverManager.CommitChanges();
			}
		}

		/// <summary>
		/// Uninstall the application pool and website.
		/// </summary>
		public void Uninstall()
		{
			// Connect to the local IIS Server:
			using (ServerManager serverManager = new ServerManager())
			{
				// The site is removed before the pools so that no site is left pointing at a pool
				// that no longer exists. Removing the site also removes its sub-applications.
				DeleteWebsite(serverManager);
				DeleteApplicationPool(serverManager);
				serverManager.CommitChanges();
			}
		}

		#region Internal

		/// <summary>
		/// Makes sure Service1.asmx is in the list of default documents, adding it at the front if missing.
		/// </summary>
		/// <param name="sm">The ServerManager.</param>
		private void AddDefaultDocs(ServerManager sm)
		{
			string defaultDoc = "Service1.asmx";
			Configuration config = sm.GetWebConfiguration(c_websiteName);
			ConfigurationSection section = config.GetSection("system.webServer/defaultDocument");

			section["enabled"] = true;
			ConfigurationElementCollection files = section.GetCollection("files");
			bool present = false;

			foreach (ConfigurationElement element in files)
			{
				// Entries without a value are skipped, not treated as a match.
				if ((element["value"] != null) && (element["value"].ToString() == defaultDoc))
				{
					present = true;
					break;
				}
			}

			if (!present)
			{
				// New item:
				ConfigurationElement doc = files.CreateElement("add");
				doc["value"] = defaultDoc;
				// The document is inserted at index 0 so it is tried before any inherited
				// defaults. If it is already present, its position is kept.
				files.AddAt(0, doc);
			}
		}

		/// <summary>
		/// Create the findIT S2 application pool.
		/// </summary>
		/// <param name="sm">The ServerManager.</param>
        /// <param name="b32">Run as 32 or 64 bit.</param>
		private void CreateApplicationPool(ServerManager sm, bool b32)
		{
            ApplicationPool appPool = sm.ApplicationPools[c_appPoolName];
            if (appPool == null)
            {
                appPool = sm.ApplicationPools.Add(c_appPoolName);
                appPool.AutoStart = true;
                appPool.Enable32BitAppOnWin64 = b32;
            }

            ApplicationPool appPoolAddressing = sm.ApplicationPools[c_appPoolNameAddressing];
            if (appPoolAddressing == null)
            {
                appPoolAddressing = sm.ApplicationPools.Add(c_appPoolNameAddressing);
                appPoolAddressing.AutoStart = true;
            }
            // The addressing pool is forced to 32-bit on every install, even when it already
            // existed and whatever b32 says. Only the main pool follows b32, and only when it is
            // first created.
            appPoolAddressing.Enable32BitAppOnWin64 = true;
		}

		/// <summary>
		/// Delete the findIT S2 application pool.
		/// </summary>
		/// <param name="sm">The ServerManager.</param>
		private void DeleteApplicationPool(ServerManager sm)
		{
            ApplicationPool appPool = sm.ApplicationPools[c_appPoolName];
            if (appPool != null)
            {
                sm.ApplicationPools.Remove(appPool);
            }

            ApplicationPool appPoolAddressing = sm.ApplicationPools[c_appPoolNameAddressing];
            if (appPoolAddressing != null)
            {
                sm.ApplicationPools.Remove(appPoolAddressing);
            }
        }

		/// <summary>
		/// Create the findIT S2 website.
		/// </summary>
		/// <param name="sm">The ServerManager.</param>
		/// <param name="path">The path to the website.</param>
		/// <param name="port">The port number on which to expose the website.</param>
		/// <param name="isDynamicsInstall">if set to <c>true</c> [is dynamics install].</param>
		private void CreateWebsite(ServerManager sm, string path, int port, bool isDynamicsInstall)
		{
			Site site = sm.Sites[c_websiteName];
			// An existing site is left as it is, so running the install again does not change its
			// path, port, sub-applications or authentication. Uninstall first to apply new
			// settings.
			if (site == null)
			{
                site = sm.Sites.Add(c_websiteName, path, port);
                site.ServerAutoStart = true;
                // set the application pool to findIT S2
                site.Applications[0].ApplicationPoolName = c_appPoolName;

				// Add the children applications and IIS authentication overrides.
				if (CreateApplication(site, path, c_appName1, false))
				{
					// A Dynamics install uses Windows authentication on the site and service
					// applications. The addressing applications below are always anonymous.
					if (isDynamicsInstall)
					{
						SetWindowsAuthentication(sm, string.Format("{0}/{1}", c_websiteName, c_appName1));
					}
					else
					{
						SetAnonymousAuthentication(sm, string.Format("{0}/{1}", c_websiteName, c_appName1));
					}
				}

				if (CreateApplication(site, path, c_appName2, true))
				{
					if (isDynamicsInstall)
					{
						SetWindowsAuthentication(sm, string.Format("{0}/{1}", c_websiteName, c_appName2));
					}
					else
					{
						SetAnonymousAuthentication(sm, string.Format("{0}/{1}", c_websiteName, c_appName2));
					}
				}

			    if (CreateApplication(site, path, c_appName3, true))
			    {
			        SetAnonymousAuthentication(sm, string.Format("{0}/{1}", c_websiteName, c_appName3));
			    }

                if (CreateApplication(site, path, c_appName4, true))
                {
                    SetAnonymousAuthentication(sm, string.Format("{0}/{1}", c_websiteName, c_appName4));
                }
			}
		}

		/// <summary>
		/// Delete the findIT S2 website.
		/// </summary>
		/// <param name="sm">The ServerManager.</param>
		private void DeleteWebsite(ServerManager sm)
		{
			Site site = sm.Sites[c_websiteName];
			if (site != null)
			{
				sm.Sites.Remove(site);
			}
		}

		/// <summary>
		/// Looks for the existence of a particular application subdirectory.
		/// </summary>
		/// <param name="site">The IIS website</param>
		/// <param name="appName">The subdirectory to find.</param>
		/// <returns><b>true</b> if the directory is found; <b>false</b> if it is not.</returns>
		private bool FindApplication(Site site, string appName)
		{
			return (site.Applications["/" + appName] != null);
		}

		/// <summary>
		/// Creates an IIS subdirectory application.
		/// </summary>
		/// <param name="site">The IIS website.</param>
		/// <param name="path">The path to be installed.</param>
		/// <param name="appName">The name of the subdirectory under site.</param>
        /// <param name="isService">Whether the new application is a service.</param>
		/// <returns><b>true</b> if the creation succeeded; <b>false</b> if it did not.</returns>
		private bool CreateApplication(Site site, string path, string appName, bool isService)
		{
			bool retVal = false;

			try
			{
				string dir = Path.Combine(path, appName);
				// A missing subdirectory is not an error. No application is added and the method
				// returns false.
				if (Directory.Exists(dir))
				{
					// Add a new Application to the website
				    Microsoft.Web.Administration.Application app = site.Applications.Add("/" + appName, dir);
				    // The two addressing applications run in their own 32-bit pool. All others
				    // share the main pool, which follows the b32 choice.
				    app.ApplicationPoolName = (appName == c_appName3 || appName == c_appName4) ? c_appPoolNameAddressing : c_appPoolName;

				    retVal = true;
				}
				
				return retVal;
			}
			catch (Exception)
			{
				return retVal;
			}
		}

		/// <summary>
		/// Deletes an IIS subdirectory application.
		/// </summary>
		/// <param name="site">The IIS website.</param>
		/// <param name="appName">The name of the subdirectory under site.</param>
		private void DeleteApplication(Site site, string appName)
		{
			Microsoft.Web.Administration.Application app = site.Applications["/" + appName];
			if (app != null)
			{
				// Remove the Application from the website.
				site.Applications.Remove(app);
			}
		}

		/// <summary>
		/// Enables Windows authentication and disables anonymous authentication.
		/// </summary>
		/// <param name="serverManager">The IIS ServerManager object.</param>
		/// <param name="configApplicationLocationPath">The path to the application in format websiteName/applicationName.</param>
		private void SetWindowsAuthentication(ServerManager serverManager, string configApplicationLocationPath)
		{
			Configuration config = serverManager.GetApplicationHostConfiguration();
			// The settings are written to applicationHost with a location path, not to the
			// application's own web.config, so the override holds even where that section is
			// locked at the application level.
			ConfigurationSection anonymousAuthentication = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", configApplicationLocationPath);
			anonymousAuthentication["enabled"] = false;
			ConfigurationSection windowsAuthentication = config.GetSection("system.webServer/security/authentication/windowsAuthentication", configApplicationLocationPath);
			windowsAuthentication["enabled"] = true;
		}

		/// <summary>
		/// Enables anonymous authentication and disables Windows authentication.
		/// </summary>
		/// <param name="serverManager">The IIS ServerManager object.</param>
		/// <param name="configApplicationLocationPath">The path to the application in format websiteName/applicationName.</param>
		private void SetAnonymousAuthentication(ServerManager serverManager, string configApplicationLocationPath)
		{
			Configuration config = serverManager.GetApplicationHostConfiguration();
			ConfigurationSection windowsAuthentication = config.GetSection("system.webServer/security/authentication/windowsAuthentication", configApplicationLocationPath);
			windowsAuthentication["enabled"] = false;
			ConfigurationSection anonymousAuthentication = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", configApplicationLocationPath);
			anonymousAuthentication["enabled"] = true;
		}

		#endregion
	}
}
