// Stand-in for the host program's SDK types (Rhino.PlugIns) that the product plug-in names: plain
// types with the members it uses. The host program itself is not part of this project.
using System;

namespace Rhino.PlugIns
{
  public enum LicenseBuildType
  {
    Unspecified = 0
  }

  /// <summary>
  /// The default value (0) is no success.
  /// </summary>
  public enum ValidateResult
  {
    Success = 1
  }

  [Flags]
  public enum LicenseCapabilities
  {
    CanBeSpecified = 2
  }

  public enum LicenseTypes
  {
    Standalone
  }

  public class LicenseData
  {
    public string ProductLicense { get; set; }
    public string SerialNumber { get; set; }
    public string LicenseTitle { get; set; }
    public int LicenseCount { get; set; }
    public DateTime? DateToExpire { get; set; }
    public LicenseBuildType BuildType { get; set; }
    public bool RequiresOnlineValidation { get; set; }
    public bool IsUpgradeFromPreviousVersion { get; set; }
  }
}
