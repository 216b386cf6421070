/*
 * Exposes administrative service operations over WCF. Calls may run in parallel, and all of them
 * share the singleton plugin table, license table and service config. Most operations check their
 * header and delegate to those singletons. AddLicense validates a product key through the owning
 * plugin and creates one license per seat under a single new cluster id. DeleteLicense lets an
 * extended plugin veto each deletion. GetServiceConfig returns a copy, while SetServiceConfig
 * changes the live config, saves it and rebinds endpoints in the background.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZooCommon;
using System.Globalization;
using System.Reflection;
using TelteRaUpdateClient;
using ZooPlugin;

namespace ZooService
{
    /// <summary>
    /// With ConcurrencyMode.Multiple, WCF does not serialize calls, so the shared tables and config
    /// reached from these methods can be used by several requests at once.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ZooAdminService : ZooCommon.IZooAdminService
    {
        public ZooAdminService()
        {
        }

        #region IZooAdminService Members

        public string Echo(string message)
        {
            return message;
        }

        public List<ZooCommon.ZooPluginHeader> GetPlugins()
        {
            return ZooPluginTable.ThePluginTable.TryGetPluginHeaders();
        }

        public List<ZooCommon.ZooLicense> GetLicenses()
        {
            return ZooLicenseTable.TheLicenseTable.GetLicenses();
        }

        /// <summary>
        /// Returns null for an invalid header, an empty key, no loadable plugins, an unknown plugin
        /// or invalid plugin data. A key that the plugin rejects raises a FaultException instead,
        /// so the client sees the plugin's own message.
        /// </summary>
        public List<ZooCommon.ZooLicenseCluster> AddLicense(ZooCommon.ZooPluginHeader header, string product_key, string registered_owner, string registered_organization, List<string> clusterSerialNumbers)
        {
            if ((null == header) || (!header.IsValid()) || string.IsNullOrEmpty(product_key))
                return null;

            ZooPluginTable thePluginTable = ZooPluginTable.ThePluginTable; 
            // Plugins are loaded lazily on the first add if none are loaded yet.
            if (0 == thePluginTable.PluginCount)
            {
                thePluginTable.LoadAllPlugins();
                if (0 == thePluginTable.PluginCount)
                    return null;
            }

            var plugin = thePluginTable.Find(header.ZooPluginId);
            if (null == plugin)
                return null;

            ZooPluginLicenseData pluginData = null;
            var result = plugin.ValidateProductKey(product_key, out pluginData);
            if (0 != result)
            {
                // The message is formatted in culture 1033 and followed by the numeric code in
                // parentheses, for example "text (5)".
                var errorMessage = string.Format("{0} ({1})", plugin.FormatErrorMessage(result, new CultureInfo(1033)), result.ToString());
                throw new System.ServiceModel.FaultException(errorMessage);
            }

            if ((null == pluginData) || (!pluginData.IsValid()))
                return null;
 
            var createClusterResultSet = new List<ZooCommon.ZooLicenseCluster>();
            var clusterId = Guid.NewGuid();
            var first = false;
            var ltable = ZooLicenseTable.TheLicenseTable;
            for (int index = 0; index < pluginData.LicenseCount; index++)
            {
                var zooLicense = ExtensionMethods.CreateZooLicense(plugin, pluginData, index);
                if (null != zooLicense)
                {
                    // Every seat gets the same LicenseId and is told apart only by
                    // LicenseInstance. With LicenseCount 3, instances 0, 1 and 2 share one id.
                    zooLicense.Header.LicenseId = clusterId;
                    zooLicense.Header.LicenseInstance = index;
                    if (!string.IsNullOrEmpty(registered_owner))
                    {
                        zooLicense.Data.RegisteredOwner = registered_owner;
                    }
                    if (!string.IsNullOrEmpty(registered_organization))
                    {
                        zooLicense.Data.RegisteredOrganization = registered_organization;
                    }

                    var clusterResult = ltable.AddLicense(zooLicense, clusterSerialNumbers);
                    // The loop stops as soon as the table returns null or a cluster already
                    // collected, so each cluster appears in the result at most once.
                    if ((null == clusterResult) || createClusterResultSet.Contains(clusterResult))
                        break;

                    createClusterResultSet.Add(clusterResult);
                    // Only one usage event is logged per call, for the first seat added, with
                    // blank host and user names.
                    if (!first)
                    {
                        first = true;
                        var usage = new ZooUsageItem();
                        usage.EventType = UsageEventType.LicenseAdd;
                        usage.HostName = "";
                        usage.UserName = "";
                        usage.LicenseId = zooLicense.Header.ToString();
                        usage.LicenseTitle = zooLicense.Data.LicenseTitle;
                        ZooService.WriteEventLogTransaction(usage);
                    }
                }
            }

            return createClusterResultSet;
        }


        /// <summary>
        /// For each deletable cluster, the license is matched ignoring the instance number. A
        /// plugin that implements IZooPlugin3 can block the deletion by returning non-zero. If the
        /// callback throws, result stays 0 and the deletion goes ahead. A plugin without that
        /// interface never blocks, and if no plugin is found, that cluster is skipped. The return
        /// value is the sum of the table's removal counts.
        /// </summary>
        public int DeleteLicense(ZooCommon.ZooLicenseHeader header)
        {
            if ((null == header) || (!header.IsValid()))
                return 0;

            var ltable = ZooLicenseTable.TheLicenseTable;

            var deletableLicenses = ltable.FindDeletableLicenses(header);

            var totalLicensesRemoved = 0;

            foreach (var cluster in deletableLicenses)
            {
                var currentLicense = cluster.FindLicense(header, true);
                if (null != currentLicense)
                {
                    var plugin = ZooPluginTable.ThePluginTable.Find(currentLicense.Header.PluginId);
                    if(null != plugin)
                    {
                        var result = 0;
                        try
                        {
                            var extendedPlugin = plugin as IZooPlugin3;
                            if (null != extendedPlugin)
                            {
                                string output;
                                // did we cancel?
                                result = extendedPlugin.OnDeleteLicense(currentLicense.Data.ProductLicense, out output);
                            }
                        }
                        catch { }

                        if (0 == result)
                        {
                            totalLicensesRemoved += ltable.DeleteLicense(currentLicense, cluster);
                        }
                    }
                }
            }

            return totalLicensesRemoved;
        }

        public bool ForceRecoverLicense(ZooCommon.ZooLicenseHeader header)
        {
            if ((null == header) || (!header.IsValid()))
                return false;

            var ltable = ZooLicenseTable.TheLicenseTable;
            return ltable.ForceRecoverLicenses(header);
        }


        public ZooCommon.ZooServiceConfig GetServiceConfig()
        {
            // Hands out a copy, so a client-side change cannot alter the live configuration
            // without going through SetServiceConfig.
            return ZooCommon.ZooServiceConfig.TheServiceConfig.Duplicate();
        }

        public bool SetServiceConfig(ZooServiceConfig config)
        {
            var currentConfig = ZooCommon.ZooServiceConfig.TheServiceConfig;
            currentConfig.Modify(config);
            currentConfig.Write(ZooServiceSettings.ConfigFile);
            // Endpoint rebinding runs on the thread pool, so this always returns true before
            // rebinding has finished or could fail.
            Task.Run(() => { ZooService.TheZooService.BindEndpoints(); });

            return true;
        }

        public ProductUpdateStatus GetUpdateStatus()
        {
            // Queries the update channel on the local machine for this assembly, with the
            // platform, edition, culture and stability level fixed in the call.
            var channel = new ClientChannel();
            channel.Create("localhost");
            return channel.GetUpdateStatus(CallerId.ForCurrentUser(), Program.AssemblyGuid, Program.AssemblyVersion, Platform.X64, Edition.Server, new CultureInfo("en-us"), StabilityLevel.Release);
        }

        public int GetLicenseCount()
        {
            return ZooLicenseTable.TheLicenseTable.GetLicenseCount();
        }

        public ZooCommon.ZooLicenseCluster GetLicenseCluster(Guid clusterId)
        {
            return ZooLicenseTable.TheLicenseTable.GetCluster(clusterId);
        }

        public List<ZooCommon.ZooLicenseCluster> GetLicenseClusters()
        {
            return ZooLicenseTable.TheLicenseTable.GetClusters();
        }

        #endregion
    }
}
