using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using valsaDex;
using valsaDex.Logging;

namespace Tests.valsaDex
{
    /// <summary>
    /// The address verification service's own classes in an ASP.NET application domain of their
    /// own, hosted as the web server hosts them: a copy of the app folder's Web.config (with the
    /// given appSettings) and config folder in a temporary app root. Its singletons start fresh in
    /// every domain.
    /// </summary>
    public sealed class ServiceDomain : IDisposable
    {
        public static readonly string AppDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../004_valsaDex/src/valsaDex"));

        public string AppRoot { get; private set; }

        public ServiceHost Host { get; private set; }

        /// <param name="settings">appSettings to change</param>
        /// <param name="files">files to write under the app root, by relative path</param>
        public ServiceDomain(IDictionary<string, string> settings, IDictionary<string, string> files = null)
        {
            AppRoot = Path.Combine(Path.GetTempPath(), "valsaDex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(AppRoot, "bin"));
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(file, Path.Combine(AppRoot, "bin", Path.GetFileName(file)));
            foreach (string file in Directory.GetFiles(Path.Combine(AppDir, "config"), "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(AppRoot, file.Substring(AppDir.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            foreach (KeyValuePair<string, string> file in files ?? new Dictionary<string, string>())
                File.WriteAllText(Path.Combine(AppRoot, file.Key), file.Value);

            // The web host runs in the app folder, against which the engine data folder is read;
            // here it is given whole.
            XDocument webConfig = XDocument.Load(Path.Combine(AppDir, "Web.config"));
            Dictionary<string, string> values = new Dictionary<string, string>(settings);
            if (!values.ContainsKey("LoqateDataDirectory"))
                values["LoqateDataDirectory"] = Path.Combine(AppDir, "data");
            foreach (KeyValuePair<string, string> setting in values)
                webConfig.Root.Element("appSettings").Elements("add").Single(e => (string)e.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            webConfig.Save(Path.Combine(AppRoot, "Web.config"));

            // Mono clears its shared ASP.NET temporary folder for every new host unless told not
            // to; the web apps running on this machine keep theirs.
            Environment.SetEnvironmentVariable("MONO_ASPNET_NODELETE", "1");
            Host = (ServiceHost)ApplicationHost.CreateApplicationHost(typeof(ServiceHost), "/", AppRoot);
        }

        public void Dispose()
        {
            string[] temporaryDirs = Host.Unload();
            Directory.Delete(AppRoot, true);
            foreach (string dir in temporaryDirs.Where(Directory.Exists))
                Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Runs inside a <see cref="ServiceDomain"/>; answers with plain values the calling domain can read.
    /// </summary>
    public sealed class ServiceHost : MarshalByRefObject
    {
        /// <summary>
        /// Process through the service class, the address and options arriving as WCF deserialises
        /// them. The answer holds Status, LastError, Count and, per item i, "i.Field" for every
        /// field with a value and "i.FIS2.Member" for the formatting information.
        /// </summary>
        public Dictionary<string, string> Process(Dictionary<string, string> address, string formatConfig, Processes processes)
        {
            SetRequest();
            Address input = new Address();
            foreach (KeyValuePair<string, string> field in address)
                typeof(Address).GetProperty(field.Key).SetValue(input, field.Value, null);
            // The options a client sends: only the formatting configuration, the rest left to the
            // engine's defaults.
            XElement sent = new XElement(XName.Get("ProcessOptions", "http://www.ixvonix.example/matchit_api/webservices/"));
            if (formatConfig != null)
                sent.Add(new XElement(sent.Name.Namespace + "FIS2AddressLineFormatConfig", formatConfig));
            ProcessOptions options = (ProcessOptions)new DataContractSerializer(typeof(ProcessOptions)).ReadObject(sent.CreateReader());

            ProcessResult result = new InternationalAddressVerifyService().Process(Deserialise(input), options, processes);

            Dictionary<string, string> answer = new Dictionary<string, string>
            {
                {"Status", result.Status.ToString()}, {"LastError", result.LastError}, {"Count", result.ResultItems.Count.ToString()}
            };
            for (int i = 0; i < result.ResultItems.Count; i++)
            {
                foreach (PropertyInfo property in typeof(ProcessResultItem).GetProperties())
                {
                    ProcessResultItemField field = property.GetValue(result.ResultItems[i], null) as ProcessResultItemField;
                    if (field != null && field.Value.Length > 0)
                        answer[i + "." + property.Name] = field.Value;
                }
                foreach (PropertyInfo property in typeof(FIS2FormattingInfo).GetProperties())
                    answer[i + ".FIS2." + property.Name] = Convert.ToString(property.GetValue(result.ResultItems[i].FIS2FormattingInfo, null));
            }
            return answer;
        }

        /// <summary>
        /// Buffers the log lines through the log manager, writes its queue out and, if asked, runs
        /// the archive check as the application's timer does. Returns whether logging is enabled.
        /// </summary>
        public bool Log(string[] logLines, bool runArchive)
        {
            SetRequest();
            LogManager manager = LogManager.Instance;
            if (!manager.IsEnabled)
                return false;
            foreach (string line in logLines)
                manager.LogItem(new LogItem(line));
            manager.ProcessQueue();
            if (runArchive)
                manager.RunArchiveLog();
            return true;
        }

        /// <summary>
        /// Unloads the domain; returns its ASP.NET temporary folders, for the caller to remove.
        /// </summary>
        public string[] Unload()
        {
            HttpRuntime.UnloadAppDomain();
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            return new[] { HttpRuntime.CodegenDir, Path.Combine(setup.CachePath, setup.ApplicationName) };
        }

        private static void SetRequest()
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("InternationalAddressVerifyService.svc", string.Empty, TextWriter.Null));
        }

        private static T Deserialise<T>(T value)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
