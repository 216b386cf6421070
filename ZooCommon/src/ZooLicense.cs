using System;
using System.IO;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// One licence instance as the server keeps it. The properties after the data members are the
  /// console's grid texts.
  /// </summary>
  [DataContract]
  public class ZooLicense
  {
    /// <summary>
    /// A new licence has no null parts, but it fails IsValid until it is given ids, a licence text
    /// and a serial number.
    /// </summary>
    public ZooLicense()
    {
      Header = new ZooLicenseHeader();
      Data = new ZooLicenseData();
      Status = new ZooLicenseStatus();
    }

    public ZooLicense(ZooLicense license)
    {
      // When the source is null or invalid, Create returns false and Header, Data and Status stay
      // null.
      Create(license);
    }

    [DataMember]
    public ZooLicenseHeader Header { get; set; }

    [DataMember]
    public ZooLicenseData Data { get; set; }

    [DataMember]
    public ZooLicenseStatus Status { get; set; }

    [DataMember]
    public string Owner { get; set; }

    [DataMember]
    public LicenseNodeType NodeType { get; set; }

    public bool IsValid()
    {
      return null != Header && Header.IsValid()
        && null != Data && !string.IsNullOrEmpty(Data.ProductLicense) && !string.IsNullOrEmpty(Data.SerialNumber)
        && null != Status;
    }

    /// <summary>
    /// Fills this licence from another one; the status is copied, header and data are shared.
    /// </summary>
    public bool Create(ZooLicense license)
    {
      if (null == license || !license.IsValid())
        return false;
      Header = license.Header;
      Data = license.Data;
      Status = new ZooLicenseStatus(license.Status);
      Owner = license.Owner;
      NodeType = license.NodeType;
      return true;
    }

    public static bool Delete(string path)
    {
      try
      {
        // A missing file counts as deleted; false comes only from an exception during the delete.
        if (File.Exists(path))
          File.Delete(path);
        return true;
      }
      catch
      {
        return false;
      }
    }

    public string Product { get { return Data.LicenseTitle; } }
    public string Type { get { return Header.BuildTypeString; } }
    public string SerialNo { get { return Data.SerialNumber; } }
    public string State { get { return Status.LicenseStateString; } }
    /// <summary>
    /// Computer and User need Status.User to be set.
    /// </summary>
    public string Computer { get { return Status.User.HostName; } }
    public string User { get { return Status.User.UserName; } }

    public string DateAssigned
    {
      // Shown in local time with the current culture's short "g" pattern; empty while unassigned.
      get { return Status.DateAssigned.HasValue ? Status.DateAssigned.Value.ToLocalTime().ToString("g") : string.Empty; }
    }
  }
}
