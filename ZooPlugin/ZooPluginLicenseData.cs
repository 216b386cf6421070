using System;

namespace ZooPlugin
{
  /// <summary>
  /// What a plug-in reads out of a product key it has validated.
  /// </summary>
  public class ZooPluginLicenseData
  {
    public string ProductLicense { get; set; }
    public string SerialNumber { get; set; }
    public string LicenseTitle { get; set; }
    public int LicenseCount { get; set; }
    public LicenseBuildType BuildType { get; set; }
    public DateTime? DateToExpire { get; set; }

    public bool IsValid()
    {
      return IsValid(this);
    }

    public static bool IsValid(ZooPluginLicenseData data)
    {
      return null != data
        && !string.IsNullOrEmpty(data.ProductLicense)
        && !string.IsNullOrEmpty(data.SerialNumber)
        && data.LicenseCount >= 1;
    }
  }
}
