// Stand-in for the update service client (TelteRaUpdateClient); the update service itself is not
// part of this project. Small working replacement: downloaded installers sit in
// <CommonApplicationData>\TelteRa\Update\<product guid>\<version>.msi. RegisterProduct makes that
// folder; GetUpdateStatus reports the highest installer version there above the running version.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace TelteRaUpdateClient
{
  public enum Platform { Windows, X64 }

  public enum Edition { CSeriesForWindows, Server }

  public enum StabilityLevel { Release }

  public class CallerId
  {
    public static CallerId ForCurrentUser()
    {
      return new CallerId();
    }
  }

  [DataContract]
  public class ProductUpdateStatus
  {
    [DataMember]
    public bool IsUpdateAvailable { get; set; }

    [DataMember]
    public string AvailableVersion { get; set; }

    [DataMember]
    public string InstallerPath { get; set; }
  }

  public class ClientChannel : IDisposable
  {
    /// <summary>
    /// The download folders are on this machine, whatever the host.
    /// </summary>
    public void Create(string host)
    {
    }

    public static string DownloadFolder(Guid productId)
    {
      string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      return Path.Combine(common, "TelteRa", "Update", productId.ToString());
    }

    public void RegisterProduct(CallerId caller, Guid productId, Version version, Platform platform, Edition edition, CultureInfo culture, StabilityLevel stability)
    {
      Directory.CreateDirectory(DownloadFolder(productId));
    }

    public ProductUpdateStatus GetUpdateStatus(CallerId caller, Guid productId, Version version, Platform platform, Edition edition, CultureInfo culture, StabilityLevel stability)
    {
      var status = new ProductUpdateStatus();
      string folder = DownloadFolder(productId);
      if (!Directory.Exists(folder))
        return status;

      Version best = version;
      foreach (string installer in Directory.GetFiles(folder, "*.msi"))
      {
        Version found;
        if (Version.TryParse(Path.GetFileNameWithoutExtension(installer), out found) && found > best)
        {
          best = found;
          status.IsUpdateAvailable = true;
          status.AvailableVersion = found.ToString();
          status.InstallerPath = installer;
        }
      }
      return status;
    }

    public void Dispose()
    {
    }
  }
}
