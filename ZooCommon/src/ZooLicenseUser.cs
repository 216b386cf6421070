using System;
using System.Runtime.Serialization;

namespace ZooCommon
{
  /// <summary>
  /// A workstation user asking for licences. The process id names one session of that user; it is
  /// not part of who the user is.
  /// </summary>
  [DataContract]
  public class ZooLicenseUser
  {
    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public string UserName { get; set; }

    [DataMember]
    public int ProcessId { get; set; }

    [DataMember]
    public int ProcessorCount { get; set; }

    public bool IsValid()
    {
      return !string.IsNullOrEmpty(HostName) && !string.IsNullOrEmpty(UserName) && ProcessorCount >= 1;
    }

    public override bool Equals(object obj)
    {
      var other = obj as ZooLicenseUser;
      return null != other
        && string.Equals(HostName, other.HostName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(UserName, other.UserName, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
      return StringComparer.OrdinalIgnoreCase.GetHashCode(HostName ?? "") ^ StringComparer.OrdinalIgnoreCase.GetHashCode(UserName ?? "");
    }
  }
}
