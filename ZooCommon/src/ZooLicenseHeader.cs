/*
 * Identifies a license as a data contract with value semantics: equality, hashing and ordering all
 * use LicenseId, ProductId, BuildType and LicenseInstance, never PluginId or ProductTitle, and the
 * IDs and instance number also form its file name and string form.
 */
using System;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// Names one licence instance: LicenseId is shared by the instances of one product key.
  /// </summary>
  [DataContract]
  public class ZooLicenseHeader : IComparable<ZooLicenseHeader>
  {
    [DataMember]
    public Guid PluginId { get; set; }

    [DataMember]
    public Guid LicenseId { get; set; }

    [DataMember]
    public Guid ProductId { get; set; }

    [DataMember]
    public string ProductTitle { get; set; }

    [DataMember]
    public LicenseBuildType BuildType { get; set; }

    [DataMember]
    public int LicenseInstance { get; set; }

    public string BuildTypeString
    {
      get { return BuildType.ToString(); }
    }

    /// <summary>
    /// PluginId is not checked.
    /// </summary>
    public bool IsValid()
    {
      return LicenseId != Guid.Empty && ProductId != Guid.Empty;
    }

    /// <summary>
    /// A null header is never equal; with ignoreLicenseInstance true, different instances of one
    /// product key compare equal, though their hash codes can differ.
    /// </summary>
    public bool Equals(ZooLicenseHeader header, bool ignoreLicenseInstance)
    {
      return null != header
        && LicenseId == header.LicenseId
        && ProductId == header.ProductId
        && BuildType == header.BuildType
        && (ignoreLicenseInstance || LicenseInstance == header.LicenseInstance);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as ZooLicenseHeader, false);
    }

    public override int GetHashCode()
    {
      // XOR of exactly the fields Equals(object) compares, so equal headers always hash alike.
      return LicenseId.GetHashCode() ^ ProductId.GetHashCode() ^ (int)BuildType ^ LicenseInstance;
    }

    public int CompareTo(ZooLicenseHeader other)
    {
      // A null other sorts before this header.
      if (null == other)
        return 1;
      int rc = LicenseId.CompareTo(other.LicenseId);
      if (0 == rc)
        rc = ProductId.CompareTo(other.ProductId);
      if (0 == rc)
        rc = BuildType.CompareTo(other.BuildType);
      if (0 == rc)
        rc = LicenseInstance.CompareTo(other.LicenseInstance);
      return rc;
    }

    /// <summary>
    /// The licence file's name, without folder or extension.
    /// </summary>
    public string ServerFileName()
    {
      // BuildType is not part of the name, so headers that differ only in BuildType share one
      // file; for instance 2 the name ends with _2.
      return string.Format("{0}_{1}_{2}", ProductId, LicenseId, LicenseInstance);
    }

    public override string ToString()
    {
      return ServerFileName();
    }
  }
}
