using System;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// What a product key says, and who registered it. Dates are UTC.
  /// </summary>
  [DataContract]
  public class ZooLicenseData
  {
    [DataMember]
    public string ProductLicense { get; set; }

    [DataMember]
    public string SerialNumber { get; set; }

    [DataMember]
    public string LicenseTitle { get; set; }

    [DataMember]
    public int LicenseCount { get; set; }

    [DataMember]
    public DateTime? DateToExpire { get; set; }

    [DataMember]
    public DateTime? DateAdded { get; set; }

    [DataMember]
    public string RegisteredOwner { get; set; }

    [DataMember]
    public string RegisteredOrganization { get; set; }

    public bool LicenseExpires()
    {
      return DateToExpire.HasValue;
    }

    public bool IsLicenseExpired()
    {
      return LicenseExpires() && DateToExpire.Value < DateTime.UtcNow;
    }

    /// <summary>
    /// The same key: the same licence text and serial number.
    /// </summary>
    public override bool Equals(object obj)
    {
      var other = obj as ZooLicenseData;
      return null != other && ProductLicense == other.ProductLicense && SerialNumber == other.SerialNumber;
    }

    public override int GetHashCode()
    {
      return (ProductLicense ?? "").GetHashCode() ^ (SerialNumber ?? "").GetHashCode();
    }
  }
}
