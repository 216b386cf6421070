using System;
using System.Text;

namespace ZooService
{
  /// <summary>
  /// One licence transaction, for the event log and, when TrackUsage is set, the usage file.
  /// </summary>
  public class ZooUsageItem
  {
    public ZooUsageItem() : this(false)
    {
    }

    public ZooUsageItem(bool trackUsage)
    {
      TrackUsage = trackUsage;
      // Local time at construction, not when the item is logged.
      Time = DateTime.Now;
      EventType = UsageEventType.Unknown;
    }

    public DateTime Time { get; private set; }
    public bool TrackUsage { get; set; }
    public UsageEventType EventType { get; set; }
    public string HostName { get; set; }
    public string UserName { get; set; }
    public string LicenseId { get; set; }
    public string LicenseTitle { get; set; }
    public string BuildType { get; set; }
    public int TotalLicenses { get; set; }
    public int UsedLicenses { get; set; }

    public string ToEventLogString()
    {
      var sb = new StringBuilder();
      sb.AppendFormat("Event: {0}\n", EventType);
      if (!string.IsNullOrEmpty(HostName))
        sb.AppendFormat("Computer: {0}\n", HostName);
      if (!string.IsNullOrEmpty(UserName))
        sb.AppendFormat("User: {0}\n", UserName);
      // Host and user lines are dropped when empty. Title, build type and licence ID are always
      // written, even as empty values, and the string has no trailing newline.
      sb.AppendFormat("License: {0}\n", LicenseTitle);
      sb.AppendFormat("Type: {0}\n", BuildType);
      sb.AppendFormat("License ID: {0}", LicenseId);
      return sb.ToString();
    }
  }
}
