/*
 * Holds fixed application settings as static fields and exposes them as static properties, so no
 * instance is ever needed. Most properties combine the same few name and version fields into
 * display strings, event log source names and folder paths under the machine-wide common
 * application data folder. Host name, registered owner and registered organization are looked up
 * on first read and cached in static fields. DefaultLicenseClients builds a wildcard pattern from
 * the cached host name, so it triggers that lookup too.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Reflection;
using System.Net;
using System.IO;

namespace ZooCommon {
    public class ZooServiceSettings {

        public static string AppTitle {
            get {
                var sb = new StringBuilder();
                // Joins name and title version with one space, giving the short title form that
                // omits the ".0" carried by m_app_version.
                sb.AppendFormat("{0} {1}", m_app_name, m_app_title_version);
                return sb.ToString();
            }
        }
        public static string AppName {
            get { return m_app_name; }
        }

        public static string AppTitleVersion {
            get { return m_app_title_version; }
        }

        public static string AssemblyVersion {
            get {
                // Read from the assembly's own metadata, so it can differ from the hard-coded
                // version fields below.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public static string ServiceName {
            get { return m_app_service; }
        }

        public static string ConfigFile {
            get {
                // Paths are joined with literal backslashes rather than Path.Combine, so the
                // results have the Windows form: common data folder, company, name, folder
                // version, then the file or subfolder.
                var sb = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                sb.AppendFormat(@"\{0}\{1}\{2}\{3}", m_app_company, m_app_name, m_license_folder_version, m_config_file);
                return sb.ToString();
            }
        }

        public static string LicenseFolder {
            get {
                var sb = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                sb.AppendFormat(@"\{0}\{1}\{2}\{3}", m_app_company, m_app_name, m_license_folder_version, m_license_folder);
                return sb.ToString();
            }
        }

        public static string PreviousVersionLicenseFolder {
            get {
                var sb = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

                // Requires m_app_title_version to be a plain integer, or Int32.Parse throws; with
                // "7" it yields "6.0", one major version back.
                var pv = string.Format("{0}.0", Int32.Parse(m_app_title_version) - 1);

                sb.AppendFormat(@"\{0}\{1}\{2}\{3}", m_app_company, m_app_name, pv, m_license_folder);
                return sb.ToString();
            }
        }

        public static string V5LicenseFolder {
            get {
                var sb = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                // The version segment is fixed at "5.0" here and does not follow the version
                // fields.
                sb.AppendFormat(@"\{0}\{1}\{2}\{3}", m_app_company, m_app_name, "5.0", m_license_folder);
                return sb.ToString();
            }
        }


        public static string LicensePath(ZooLicenseHeader header) {
            var sb = new StringBuilder(LicenseFolder);
            // Appends a backslash, the header's server file name, a dot and the license extension,
            // so with the current fields the file ends in ".lic" inside LicenseFolder.
            sb.AppendFormat(@"\{0}.{1}", header.ServerFileName(), LicenseExtension);
            return sb.ToString();
        }

        public static string PluginFolder {
            get {
                // Resolved next to the executing assembly's file, not under the common data
                // folder, so it moves with the install location.
                return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                  m_plugin_folder);
            }
        }

        public static string UsageFolder {
            get {
                var sb = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                // Builds its version segment from the title version plus ".0", not from
                // m_license_folder_version, so the two segments match only while those fields
                // agree.
                sb.AppendFormat(@"\{0}\{1}\{2}.0\{3}", m_app_company, m_app_name, m_app_title_version, m_usage_folder);
                return sb.ToString();
            }
        }

        public static string LicenseExtension {
            get { return m_license_extension; }
        }

        public static string ClusterExtension {
            get { return m_cluster_extension; }
        }

        public static string PluginExtension {
            get { return m_plugin_extension; }
        }

        public static string UsageExtension {
            get { return m_usage_extension; }
        }

        public static string HostName {
            get {
                // Caches only a successful lookup; after a failure the field stays empty, so the
                // next read retries DNS.
                if (string.IsNullOrEmpty(m_host_name)) {
                    try {
                        // Resolves the local machine name through DNS to get its fully qualified
                        // host name.
                        m_host_name = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                    } catch {
                        m_host_name = string.Empty;
                    }
                }
                return m_host_name;
            }
        }

        public static string DefaultLicenseClients {
            get {
                string sub_net = null;
                var host = HostName;
                if (string.IsNullOrEmpty(host)) {
                    // Returns null, not an empty string, when no host name could be found.
                    return sub_net;
                }
                // Replaces the first label with a wildcard: "pc1.lab.example" becomes
                // "*.lab.example", while a single-label name such as "pc1" becomes just "*".
                var parts = host.Split('.');
                sub_net = "*";
                for (int i = 1; i < parts.Length; ++i) {
                    sub_net += ".";
                    sub_net += parts[i];
                }

                return sub_net;
            }
        }

        public static string RegisteredOwner {
            get {
                // As with HostName, an empty cache means look again, so a missing or empty value
                // is queried anew on every read.
                if (string.IsNullOrEmpty(m_registered_owner)) {
                    try {
                        string sub_key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                        RegistryKey nt_version_key = Registry.LocalMachine.OpenSubKey(sub_key);
                        if (nt_version_key != null) {
                            // GetValue returns null when the value is absent, and the cast to
                            // string throws if it holds another type, which the catch turns into
                            // empty.
                            m_registered_owner = (string)nt_version_key.GetValue("RegisteredOwner");
                            nt_version_key.Close();
                        }
                    }catch {
                        m_registered_owner = string.Empty;
                    }
                    if (string.IsNullOrEmpty(m_registered_owner)) {
                        // Callers see null rather than an empty string whenever no owner is
                        // recorded.
                        return null;
                    }
                }
                return m_registered_owner;
            }
        }
        public static string RegisteredOrganization {
            get {
                if (string.IsNullOrEmpty(m_registered_organization)) {
                    try {
                        string sub_key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                        RegistryKey nt_version_key = Registry.LocalMachine.OpenSubKey(sub_key);
                        if (nt_version_key != null) {
                            // Same lookup as RegisteredOwner, reading a different value from the
                            // same registry key.
                            m_registered_organization = (string)nt_version_key.GetValue("RegisteredOrganization");
                            nt_version_key.Close();
                        }
                    } catch {
                        m_registered_organization = string.Empty;
                    }
                    if (string.IsNullOrEmpty(m_registered_organization)) {
                        // Null is returned for a missing organization, matching RegisteredOwner.
                        return null;
                    }
                }
                return m_registered_organization;
            }
        }

        public static string EventLogName {
            get { return m_app_company; }
        }

        public static string ServiceEventLogSource {
            // Includes the full version string, so each major version gets its own event log
            // source.
            get { return string.Format("{0} Service {1}", m_app_name, m_app_version); }
        }

        public static string AdminEventLogSource {
            get { return string.Format("{0} Admin {1}", m_app_name, m_app_version); }
        }

        public static string WebLocation {
            get { return m_web_location; }
        }

        public static int RecoverInterval {
            // Scales the stored interval by 60000; with the stored 1 this returns 60000.
            get { return m_recover_interval*60000; }
        }

        static string m_app_company = "TelteRa";
        static string m_app_name = "Zoo";
        static string m_app_title_version = "7";
        static string m_app_version = "7.0";
        static string m_app_service = "TelteRaZoo7";

        static string m_license_folder_version = "7.0";
        static string m_license_folder = "Licenses";
        static string m_license_extension = "lic";
        static string m_cluster_extension = "cluster";

        static string m_plugin_folder = "Plugins";
        static string m_plugin_extension = "dll";

        static string m_usage_folder = "Usage";
        static string m_usage_extension = "csv";

        static string m_config_file = "config.xml";

        static string m_web_location = "http://www.product.example/zoo";

        static string m_host_name = string.Empty;

        static string m_registered_owner = string.Empty;
        static string m_registered_organization = string.Empty;

        static int m_recover_interval = 1;

    }
}
