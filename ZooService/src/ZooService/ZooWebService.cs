using System;
using System.IO;
using System.Net;
using System.ServiceModel.Web;
using System.Text;

namespace ZooService
{
  /// <summary>
  /// The status page at http://host/Status: one table row per licence.
  /// </summary>
  public class ZooWebService : IZooWebService
  {
    /// <summary>
    /// Returns a Stream, not a string, so the web endpoint sends these bytes as they are instead of
    /// serializing a string.
    /// </summary>
    public Stream Status()
    {
      var sb = new StringBuilder();
      sb.AppendFormat("<html><head><title>{0}</title></head><body>\n", WebUtility.HtmlEncode(ZooCommon.ZooServiceSettings.AppTitle));
      sb.AppendFormat("<h1>{0} ({1})</h1>\n", WebUtility.HtmlEncode(ZooCommon.ZooServiceSettings.AppTitle), WebUtility.HtmlEncode(ZooCommon.ZooServiceSettings.HostName));

      var licenses = ZooLicenseTable.TheLicenseTable.GetWebStatus();
      // Only null gives this text; an empty collection would give a table with just the heading
      // row.
      if (null == licenses)
      {
        sb.Append("<p>There are no licenses on this server.</p>\n");
      }
      else
      {
        sb.Append("<table border=\"1\">\n<tr><th>Product</th><th>Type</th><th>Serial Number</th><th>State</th><th>Computer</th><th>User</th></tr>\n");
        foreach (ZooWebLicenseStatus license in licenses)
        {
          sb.Append("<tr>");
          // The order must match the th headings above.
          foreach (string value in new[] { license.LicenseTitle, license.BuildType, license.SerialNumber, license.State, license.HostName, license.UserName })
          {
            // Encoded, so a user named "alice & bob" shows as text ("alice &amp; bob").
            sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(value));
          }
          sb.Append("</tr>\n");
        }
        sb.Append("</table>\n");
      }
      sb.Append("</body></html>\n");

      // WebOperationContext.Current is null outside a web call, so calling Status directly throws
      // here.
      WebOperationContext.Current.OutgoingResponse.ContentType = "text/html; charset=utf-8";
      return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
    }
  }

  /// <summary>
  /// One row of the status page.
  /// </summary>
  public class ZooWebLicenseStatus
  {
    public string LicenseTitle { get; set; }
    public string BuildType { get; set; }
    public string SerialNumber { get; set; }
    public string State { get; set; }
    public string HostName { get; set; }
    public string UserName { get; set; }
    public Guid ClusterId { get; set; }
  }
}
