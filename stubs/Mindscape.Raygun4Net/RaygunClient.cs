// Stand-in for the crash-report service client (Mindscape.Raygun4Net): it sends nothing anywhere,
// it writes the report to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Mindscape.Raygun4Net
{
  public class RaygunClient
  {
    public RaygunClient(string apiKey)
    {
    }

    public string ApplicationVersion { get; set; }
    public string User { get; set; }

    public void Send(Exception exception)
    {
      Trace.WriteLine(string.Format("version {0}, user {1}: {2}", ApplicationVersion, User, exception), "Raygun");
    }
  }
}
