using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZooPlugin
{
  /// <summary>
  /// The contract between the Zoo service, the Zoo administrator and a product plug-in.
  /// </summary>
  public interface IZooPlugin
  {
    Guid ZooPluginId();
    Guid RhinoPluginId();
    string ProductTitle();
    int ValidateProductKey(string productKey, out ZooPluginLicenseData licenseData);
    int ValidateProductKeyUI(string productKey, out string validatedKey);
    string FormatErrorMessage(int messageId, CultureInfo locale);
  }

  public interface IZooPlugin2 : IZooPlugin
  {
    string ProductKeyTextMask();
  }

  public interface IZooPlugin3 : IZooPlugin2
  {
    bool IsReleased { get; }
    int ValidateProductKeyUI(string productKey, out string validatedKey, out List<string> clusterSerialNumbers);
    int OnDeleteLicense(string licenseKey, out string errorMessage);
  }

  /// <summary>
  /// Same numbers as ZooCommon.LicenseBuildType, which the service casts this to.
  /// </summary>
  public enum LicenseBuildType
  {
    Release = 100,
    Evaluation = 200,
    Beta = 300
  }
}
