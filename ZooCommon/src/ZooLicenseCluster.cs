using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// Licences that are loaned together; one cluster file each. The display properties join the
  /// distinct values of its licences.
  /// </summary>
  [DataContract]
  public class ZooLicenseCluster
  {
    public ZooLicenseCluster()
    {
      ClusterId = Guid.NewGuid();
      Licenses = new List<ZooLicense>();
    }

    public ZooLicenseCluster(ZooLicense license) : this()
    {
      Add(license);
    }

    [DataMember]
    public Guid ClusterId { get; set; }

    [DataMember]
    public List<ZooLicense> Licenses { get; set; }

    public void Add(ZooLicense license)
    {
      Licenses.Add(license);
    }

    public bool Remove(ZooLicense license)
    {
      return Licenses.Remove(license);
    }

    public bool IsValid()
    {
      return ClusterId != Guid.Empty && null != Licenses && Licenses.Count > 0 && Licenses.All(l => null != l && l.IsValid());
    }

    /// <summary>
    /// The licence with this header, whatever its instance.
    /// </summary>
    public ZooLicense GetMatchingLicense(ZooLicenseHeader header)
    {
      return Licenses.FirstOrDefault(l => l.Header.Equals(header, true));
    }

    public string Product { get { return Join(l => l.Product); } }
    public string Type { get { return Join(l => l.Type); } }
    public string SerialNo { get { return Join(l => l.SerialNo); } }
    public string State { get { return Join(l => l.State); } }
    public string Computer { get { return Join(l => l.Computer); } }
    public string User { get { return Join(l => l.User); } }
    public string DateAssigned { get { return Join(l => l.DateAssigned); } }

    /// <summary>
    /// The text the console sorts by: "product", "type", "computer", "state", "sn", "user" or
    /// "date" (the assigned dates in round-trip form, so they sort in time order).
    /// </summary>
    public string SortKey(string key)
    {
      switch (key)
      {
        case "product":
          return Product;
        case "type":
          return Type;
        case "computer":
          return Computer;
        case "state":
          return State;
        case "sn":
          return SerialNo;
        case "user":
          return User;
        case "date":
          return Join(l => l.Status.DateAssigned.HasValue ? l.Status.DateAssigned.Value.ToUniversalTime().ToString("o") : string.Empty);
        default:
          return string.Empty;
      }
    }

    private string Join(Func<ZooLicense, string> value)
    {
      return string.Join(", ", Licenses.Select(value).Where(s => !string.IsNullOrEmpty(s)).Distinct());
    }
  }
}
