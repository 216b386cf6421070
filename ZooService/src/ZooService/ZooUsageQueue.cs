using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZooCommon;

namespace ZooService
{
  /// <summary>
  /// Usage items wait here until the recovery timer writes them to the usage file as CSV lines.
  /// </summary>
  public class ZooUsageQueue
  {
    private const string Header = "Date,Time,Event,Computer,User,License,Type,License ID,Total Licenses,Used Licenses";
    private readonly object m_locker = new object();
    private readonly Queue<ZooUsageItem> m_items = new Queue<ZooUsageItem>();

    private static readonly ZooUsageQueue m_usage_queue = new ZooUsageQueue();
    public static ZooUsageQueue TheUsageQueue
    {
      get { return m_usage_queue; }
    }

    public void Enqueue(ZooUsageItem item)
    {
      lock (m_locker)
      {
        m_items.Enqueue(item);
      }
    }

    /// <summary>
    /// Appends the queued items to the usage file; a new file starts with a header line.
    /// </summary>
    public void Write()
    {
      lock (m_locker)
      {
        if (0 == m_items.Count)
          return;

        string filename = ZooServiceConfig.TheServiceConfig.UsageTrackingFile();
        bool isNew = !File.Exists(filename);
        using (var writer = new StreamWriter(filename, true))
        {
          if (isNew)
            writer.WriteLine(Header);
          while (m_items.Count > 0)
            writer.WriteLine(CsvLine(m_items.Dequeue()));
        }
      }
    }

    private static string CsvLine(ZooUsageItem item)
    {
      var fields = new[]
      {
        item.Time.ToString("yyyy-MM-dd"), item.Time.ToString("HH:mm:ss"), item.EventType.ToString(), item.HostName, item.UserName,
        item.LicenseTitle, item.BuildType, item.LicenseId, item.TotalLicenses.ToString(), item.UsedLicenses.ToString()
      };
      return string.Join(",", fields.Select(f => "\"" + (f ?? "").Replace("\"", "\"\"") + "\""));
    }
  }
}
