using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Xunit;
using ZooCommon;
using ZooService;

namespace ZooTests
{
  /// <summary>
  /// The licence server, started in process once for the tests of the "service" collection, as
  /// the service control manager starts it. Licences are made here, behind the licence check:
  /// never from a product key.
  /// </summary>
  public class ServiceFixture : IDisposable
  {
    public static readonly Guid Rhino7PluginId = new Guid("4CAB2DC7-B801-4FE0-B2F3-8D0598468EAC");
    public static readonly Guid Rhino7ProductId = new Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A");

    public ServiceFixture()
    {
      EmptyFolder(ZooServiceSettings.LicenseFolder);
      EmptyFolder(ZooServiceSettings.UsageFolder);
      File.Delete(ZooServiceSettings.ConfigFile);
      StartLicense = MakeLicense("START-1");
      WriteCluster(new ZooLicenseCluster(StartLicense));
      Service = new ZooService.ZooService();
      Service.DebugStart();
      SerialNumbersAtStart = ZooLicenseTable.TheLicenseTable.GetLicenses().Select(l => l.Data.SerialNumber).ToList();
    }

    public ZooService.ZooService Service { get; private set; }

    /// <summary>
    /// The licence whose cluster file was written before the service started.
    /// </summary>
    public ZooLicense StartLicense { get; private set; }

    public List<string> SerialNumbersAtStart { get; private set; }

    public void Dispose()
    {
      Service.DebugStop();
    }

    /// <summary>
    /// Reloads the licence table from cluster files of these licences, with the default config and
    /// no usage files.
    /// </summary>
    public void Reset(params ZooLicense[] licenses)
    {
      Reload(() =>
      {
        foreach (var license in licenses)
          WriteCluster(new ZooLicenseCluster(license));
      });
    }

    /// <summary>
    /// Reloads the licence table from the files that writeFiles leaves in the emptied folder.
    /// </summary>
    public void Reload(Action writeFiles)
    {
      var table = ZooLicenseTable.TheLicenseTable;
      table.Uninitialize();
      EmptyFolder(ZooServiceSettings.LicenseFolder);
      EmptyFolder(ZooServiceSettings.UsageFolder);
      ZooServiceConfig.TheServiceConfig.Initialize();
      writeFiles();
      table.Initialize();
    }

    public static void EmptyFolder(string folder)
    {
      if (Directory.Exists(folder))
      {
        foreach (var file in Directory.GetFiles(folder))
          File.Delete(file);
      }
    }

    public static string ClusterPath(Guid clusterId)
    {
      return Path.Combine(ZooServiceSettings.LicenseFolder, clusterId + "." + ZooServiceSettings.ClusterExtension);
    }

    public static void WriteCluster(ZooLicenseCluster cluster)
    {
      Directory.CreateDirectory(ZooServiceSettings.LicenseFolder);
      Assert.True(ZooLicenseHelper.WriteObjectToEncryptedFile(cluster, ClusterPath(cluster.ClusterId), false));
    }

    public static ZooLicense MakeLicense(string serial, string title = "Rhinoceros 7.0 Commercial", int count = 1, int instance = 0)
    {
      var license = new ZooLicense { Owner = ZooServiceSettings.HostName, NodeType = LicenseNodeType.Network };
      license.Header.PluginId = Rhino7PluginId;
      license.Header.LicenseId = Guid.NewGuid();
      license.Header.ProductId = Rhino7ProductId;
      license.Header.ProductTitle = "Rhino 7";
      license.Header.BuildType = LicenseBuildType.Release;
      license.Header.LicenseInstance = instance;
      license.Data.ProductLicense = "licence text of " + serial;
      license.Data.SerialNumber = serial;
      license.Data.LicenseTitle = title;
      license.Data.LicenseCount = count;
      license.Data.DateAdded = DateTime.UtcNow;
      return license;
    }

    public static ZooLicenseUser User(string hostName, string userName, int processId = 100)
    {
      return new ZooLicenseUser { HostName = hostName, UserName = userName, ProcessId = processId, ProcessorCount = 1 };
    }

    /// <summary>
    /// A workstation's client of the service's basic HTTP endpoint.
    /// </summary>
    public static IZooClientService Client()
    {
      return ChannelFactory<IZooClientService>.CreateChannel(new BasicHttpBinding(), new EndpointAddress("http://localhost:80/mcneel/zoo/5/client/basic"));
    }
  }

  [CollectionDefinition("service")]
  public class ServiceCollection : ICollectionFixture<ServiceFixture>
  {
  }
}
