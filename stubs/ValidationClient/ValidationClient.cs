// Stand-in for the online validation dialogs of the licence server (ValidationClient), which no
// registry serves. There is no validation service behind it, so it always refuses: the validation
// form returns false and no validation code is ever filled in. Error messages go to Trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.PlugIns;
using ValidationClient.UI.Models;
using ZooPlugin;

namespace ValidationClient
{
  public delegate int ValidateProductKeyDelegate(string productKey, out ZooPluginLicenseData licenseData);
  public delegate ValidateResult VerifyLicenseKeyDelegate(string licenseKey, string validationCode, DateTime validationCodeInstallDate, bool gracePeriodExpired, out LicenseData licenseData);
  public delegate bool VerifyPreviousVersionLicenseDelegate(string license, string previousVersionLicense, out string errorMessage);

  /// <summary>
  /// What the validation form is told about the product it validates a key for.
  /// </summary>
  public class ZooClientParameters
  {
    public ZooClientParameters(Guid pluginId, Guid licenseId, string productTitle, int productBuildType,
      LicenseCapabilities capabilities, string textMask, object productPath, object productIcon,
      LicenseTypes licenseTypes, ValidateProductKeyDelegate validateProductKey, object onLeaseChanged,
      VerifyLicenseKeyDelegate verifyLicenseKey, VerifyPreviousVersionLicenseDelegate verifyPreviousVersionLicense)
    {
      ProductTitle = productTitle;
    }

    public string ProductTitle { get; private set; }
  }
}

namespace ValidationClient.UI.Models
{
  public class LicenseUiModel
  {
    public LicenseUiModel(ZooClientParameters parameters)
    {
      Parameters = parameters;
      License = new LicenseModel();
    }

    public ZooClientParameters Parameters { get; private set; }
    public bool CalledFromZoo { get; set; }
    public LicenseModel License { get; private set; }
  }

  public class LicenseModel
  {
    public LicenseModel()
    {
      Data = new LicenseModelData();
    }

    public LicenseModelData Data { get; private set; }
  }

  public class LicenseModelData
  {
    public LicenseModelData()
    {
      ClusterSerialNumbers = new List<string>();
    }

    public string ProductLicense { get; set; }
    public string ValidationCode { get; set; }
    public DateTime ValidationCodeInstallDate { get; set; }
    public List<string> ClusterSerialNumbers { get; private set; }
  }
}

namespace ValidationClient.UI
{
  public static class Dialogs
  {
    public static void MessageBoxError(object owner, string message)
    {
      Trace.WriteLine(message, "ValidationClient");
    }

    /// <summary>
    /// No validation service is reachable: the key is never validated.
    /// </summary>
    public static bool ShowValidationFormConfirmEmail(LicenseUiModel model)
    {
      Trace.WriteLine(string.Format("{0}: online validation is not available.", model.Parameters.ProductTitle), "ValidationClient");
      return false;
    }
  }
}
