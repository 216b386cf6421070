/*
 * HTTP helpers for licensing. They parse name=value arguments into a dictionary, build an
 * HttpClient that uses the system proxy, and encode a dictionary as a form body. They also post a
 * key and its validation code to the invalidate endpoint, which is how OnDeleteLicense in
 * PluginBase releases a license.
 */
namespace ZooCommon
{
  using System;
  using System.Collections.Generic;
  using System.Net;
  using System.Net.Http;
  using System.Text;

  static class Http
  {
    public static Dictionary<string, string> GetOptions(List<string> args)
    {
      Dictionary<string, string> options = new Dictionary<string, string>();

      for (var i = 0; i < args.Count; i++)
      {
        // Splits at the first '=' only, so "/Key=a=b" becomes name "key" with value "a=b". The
        // name is lowercased with slashes trimmed, the value keeps its case, and a later duplicate
        // overwrites an earlier one.
        if (args[i].IndexOf("=", StringComparison.Ordinal) > -1)
        {
          var option = args[i].Split(new[] { '=' }, 2);
          if (option.Length == 2)
            options[option[0].ToLowerInvariant().Trim('/')] = option[1];
        }
        else
        {
          // A bare flag maps to itself lowercased, and its slash is kept: "/Quiet" gives key and
          // value "/quiet".
          options[args[i].ToLowerInvariant()] = args[i].ToLowerInvariant();
        }
      }

      return options;
    }

    internal static HttpClient GetProxyAwareHttpClient(int timeoutSeconds)
    {
      HttpClientHandler handler = new HttpClientHandler()
      {
        Proxy = WebRequest.GetSystemWebProxy(),
      };

      HttpClient client = new HttpClient(handler);

      // Zero or a negative value leaves HttpClient's default timeout in place.
      if (timeoutSeconds > 0)
      {
        client.Timeout = new TimeSpan(0, 0, timeoutSeconds);
      }

      return client;
    }

    internal static string DictionaryToHttpPost(Dictionary<string, string> data)
    {
      StringBuilder sb = new StringBuilder();

      foreach (string key in data.Keys)
      {
        string value = data[key];
        // Entries with null or empty values are dropped, and only values are escaped: {"a":"x
        // y","b":""} gives "a=x%20y".
        if (!string.IsNullOrEmpty(value))
        {
          if (sb.Length > 0)
          {
            sb.Append("&");
          }
          sb.Append(key).Append("=").Append(Uri.EscapeDataString(value));
        }
      }

      return sb.ToString();
    }

    internal static void ReturnValidation(string licenseKey, string validationCode)
    {
      // ensure not null or empty
      if (string.IsNullOrWhiteSpace(licenseKey))
        return;

      if (string.IsNullOrWhiteSpace(validationCode))
        return;

      // A new client is created for each call, with a 10 second timeout.
      HttpClient httpClient = GetProxyAwareHttpClient(10);

      string url = "https://api.vendor.example/license/invalidate";
      var input = new Dictionary<string, string>
      {
        { "CDKey", licenseKey },
        { "ValidationCode", validationCode }
      };

      StringContent data = new StringContent(DictionaryToHttpPost(input), Encoding.UTF8, "application/x-www-form-urlencoded");

      // The post below waits on Result, so a network failure or timeout reaches the caller as an
      // exception.
      httpClient.DefaultRequestHeaders.Add("x-response-format", "application/json");

      // send it off and ignore the result
      HttpResponseMessage res = httpClient.PostAsync(url, data).Result;

    }
  }
}
