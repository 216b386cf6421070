/*
 * Validates product keys for the licensing host and shows the validation dialog.
 * ValidateProductKeyUI first runs ValidateProductKey to parse and check the typed key, then opens
 * the validation dialog with this class's methods handed over as delegates. Afterwards it joins
 * the key and validation code into the license string that goes back to the host.
 * ValidateProductKey applies fixed checks in a fixed order and then defers to the product, version
 * and edition checks each subclass overrides. The constructor refuses callers whose assembly
 * public key differs from this assembly's, and OnDeleteLicense asks the server to invalidate a
 * key's validation code.
 */
namespace NorsaTia
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Security;
  using Rhino.PlugIns;
  using McNeel.License;
  using ValidationClient;
  using ValidationClient.UI.Models;
  using ZooPlugin;

  /// <summary>
  /// Result codes for the validation methods, turned into text by FormatErrorMessage; note that
  /// those methods return 0 on success, not Success (200).
  /// </summary>
  public enum ValidationReturnCodes : int
  {
    Success = 200,
    KeyNotInitialized = 301,
    InvalidVersion = 302,
    InvalidChecksum = 303,
    InvalidHash = 304,
    ValidationCodeTooOld = 305,
    ValidationCodeTooNew = 306,
    SetValidationCodeFailed = 307,
    WriteToFileFailed = 308,
    HttpConnectionFailure = 400,

    InvalidResponse = 700,

    InvalidLicense = 800,
    UnknownFailure = 900,
    InvalidCdKey = 901,
    TooManyValidations = 902,
    InvalidValidationCode = 903,
    InvalidExpirationDate = 904,
    ValidationServerError = 905,
    InvalidMachineId = 906,
    InvalidLocaleId = 907,
    InvalidTimeZone = 908,
    LicenseIsExpired = 909,
    WrongProduct = 910,
    WrongVersion = 911,
    WrongEdition = 912,
    SingleUserEducationalNotAllowed = 913,

    InstallLicenseNotFound = 950,
    Canceled = 1000
  }

  public static class Extension
  {
    /// <summary>
    /// A null or invalid key never matches; otherwise a 0.001 tolerance applies, so a key version
    /// of 6.0004 counts as 6.
    /// </summary>
    public static bool IsVersion(this IKey key, double value)
    {
      bool rc = false;

      if (null != key && key.IsValid())
      {
        rc = Math.Abs(key.Version - value) < 0.001;
      }

      return rc;
    }

    /// <summary>
    /// True only for keys that expire by date once DateTime.Now (local time) is past that date;
    /// keys using any other expiration method return false.
    /// </summary>
    public static bool IsExpired(this IKey key)
    {
      bool rc = false;

      if (null != key && ExpirationMethod.ExpirationDate == key.ExpirationMethod && DateTime.Now > key.ExpirationDate)
      {
        rc = true;
      }

      return rc;
    }
  }

  public abstract partial class PluginBase : IZooPlugin3
  {
    /// <summary>
    /// Hands the immediate caller's assembly to ValidateParent, so construction throws
    /// SecurityException unless that assembly carries the same public key as this one.
    /// </summary>
    public PluginBase()
    {
      ValidateParent(Assembly.GetCallingAssembly());
    }

    /// <summary>
    /// Compares the two public keys byte for byte; a length mismatch or the first differing byte
    /// throws SecurityException, and equal keys return normally.
    /// </summary>
    internal static void ValidateParent(Assembly callingAssembly)
    {
      byte[] token1 = callingAssembly.GetName().GetPublicKey();
      byte[] token2 = Assembly.GetExecutingAssembly().GetName().GetPublicKey();

      if (token1.Length != token2.Length)
      {
        throw new SecurityException();
      }

      for (int i = 0; i < token1.Length; i++)
      {
        if (token1[i] != token2[i])
        {
          throw new SecurityException();
        }
      }
    }

    /// <summary>
    /// The contact details below are fixed strings reported to the licensing host; each is virtual
    /// so a subclass may replace it.
    /// </summary>
    public virtual String Organization()
    {
      return "Example Design Software Inc.";
    }

    public virtual string Address()
    {
      return "100 Example Street\r\nSpringfield, ST 00000";
    }

    public virtual string Country()
    {
      return "United States";
    }

    public virtual string Email()
    {
      return "support@vendor.example";
    }

    public virtual string Phone()
    {
      return "(555) 555-0100";
    }

    public virtual string Fax()
    {
      return "(555) 555-0101";
    }

    /// <summary>
    /// Rebuilds a License from the stored key and validation code. If it reports having been
    /// validated, key details are copied into licenseData and Success is returned. Otherwise
    /// licenseData stays freshly constructed and the enum's default value is returned.
    /// ValidateProductKeyUI passes this method to the dialog as a delegate.
    /// </summary>
    public ValidateResult VerifyLicenseKey(string licenseKey, string validationCode, DateTime validationCodeInstallDate, bool gracePeriodExpired, out LicenseData licenseData)
    {
      licenseData = new LicenseData();
      License lic = new License();
      lic.Key.KeyString = licenseKey;
      lic.ValidationCode = new ValidationCode(validationCode, validationCodeInstallDate);

      if (lic.HasBeenValidated)
      {
        licenseData.SerialNumber = lic.Key.SerialNumber;
        licenseData.LicenseTitle = lic.Key.ProductString;
        licenseData.ProductLicense = lic.LicenseString;

        licenseData.RequiresOnlineValidation = lic.Key.RequiresValidation;

        licenseData.IsUpgradeFromPreviousVersion = lic.Key.Upgrade;
        licenseData.LicenseCount = lic.Key.LicenseCount;

        // DateToExpire is set for date-based keys only and stays null for every other expiration
        // method.
        if (lic.Key.ExpirationMethod == ExpirationMethod.ExpirationDate)
          licenseData.DateToExpire = lic.Key.ExpirationDate;
        else
          licenseData.DateToExpire = null;

        licenseData.BuildType = Rhino.PlugIns.LicenseBuildType.Unspecified;

        return ValidateResult.Success;
      }

      return default(ValidateResult);
    }

    /// <summary>
    /// Checks whether a previous-version key qualifies the current key for an upgrade. The current
    /// key is parsed outside the try, so if it is malformed the exception leaves this method
    /// instead of reaching the prefix fallback.
    /// </summary>
    public bool VerifyPreviousVersionLicense(string license, string previousVersionLicense, out string errorMessage)
    {
      errorMessage = "";

      Key key = new Key(license);

      try {
        Key previousVersionKey = new Key(previousVersionLicense);

        if (key.CanUpgradeFromKey(previousVersionKey)) {
          return true;
        }

        errorMessage = $"'{previousVersionKey.ProductString} {previousVersionKey.Version} {previousVersionKey.Edition}' licenses cannot be upgraded to '{key.ProductString} {key.Version} {key.Edition}'";
        return false;
      }
      catch (BadKeyException) {
        // this may be an older key format (like a Flamingo 3.0 key)
        // check to see if it is one that is allowed anyway...
        string upperKey = previousVersionLicense.ToUpperInvariant();
        // Old-format keys are accepted on prefix alone after uppercasing; for example "fl20-..."
        // becomes "FL20-..." and returns true with an empty errorMessage, without comparing it to
        // the current key.
        if (upperKey.StartsWith("RH30") ||
          upperKey.StartsWith("RH20") ||
          upperKey.StartsWith("RH10") ||
          upperKey.StartsWith("FL11") ||
          upperKey.StartsWith("FL20") ||
          upperKey.StartsWith("PE10") ||
          upperKey.StartsWith("BO10") ||
          upperKey.StartsWith("BR10"))
          return true;
      }

      // Reached only when the previous key failed to parse and matched no prefix; a parseable key
      // that cannot upgrade has already returned with its own message.
      errorMessage = $"'{previousVersionLicense}' is not a valid previous version license key.";
      return false;
    }

    /// <summary>
    /// Convenience overload that throws away the cluster serial number list.
    /// </summary>
    public virtual int ValidateProductKeyUI(string productKey, out string validatedKey)
    {
      List<String> clusterSerialNumbers;
      return ValidateProductKeyUI(productKey, out validatedKey, out clusterSerialNumbers);
    }

    // Called from the Help|License dialog. If this function returns success,
    // then the current Rhino session is authorized to be used for some length of time
    public virtual int ValidateProductKeyUI(string productKey, out string validatedKey, out List<String> clusterSerialNumbers)
    {
      // Outputs are set first, so every early return leaves validatedKey null and the cluster list
      // empty.
      clusterSerialNumbers = new List<String>();

      ZooPluginLicenseData zoo_pluginLicenseData;

      validatedKey = null;

      int rc;

      try
      {
        string errorMessage;
        // Pre-checks the typed key with the same rules as ValidateProductKey before any dialog
        // opens.
        rc = ValidateProductKey(productKey, out zoo_pluginLicenseData, out errorMessage);

#pragma warning disable 612
        // Only a wrong-product result shows its message here; it then returns -1, which is not a
        // ValidationReturnCodes value, so FormatErrorMessage would give "Unexpected error." Other
        // nonzero codes are returned as they are.
        if (rc == (int)ValidationReturnCodes.WrongProduct)
        {
          ValidationClient.UI.Dialogs.MessageBoxError(null, errorMessage);
          return -1;
        }
#pragma warning restore 612
        else if (rc != 0)
          return rc;
      }
      catch (Exception)
      {
        // Any exception in the pre-check, including one from the error dialog, becomes
        // UnknownFailure.
        return (int)ValidationReturnCodes.UnknownFailure;
      }

      // ValidateProductKey filled this data on its 0 result; it is checked again before the dialog
      // is shown.
      if (!ZooPluginLicenseData.IsValid(zoo_pluginLicenseData))
        return (int)ValidationReturnCodes.InvalidLicense;

      try
      {
        // RhinoPluginId is passed in both id positions, and ValidateProductKey, VerifyLicenseKey
        // and VerifyPreviousVersionLicense are handed over as delegates.
        ZooClientParameters parameters = new ZooClientParameters(RhinoPluginId(), RhinoPluginId(), ProductTitle(), 0,
          LicenseCapabilities.CanBeSpecified,
          ProductKeyTextMask(),
          null, null,
          LicenseTypes.Standalone,
          ValidateProductKey, null, VerifyLicenseKey, VerifyPreviousVersionLicense);

        LicenseUiModel model = new LicenseUiModel(parameters);

        model.CalledFromZoo = true;
        // Seeds the dialog with the typed key; the key is read back from the model afterwards, so
        // any change made through the dialog is what gets validated.
        model.License.Data.ProductLicense = productKey;

        // A false result, or a blank validation code afterwards, both end as Canceled with no
        // validated key.
        bool go = ValidationClient.UI.Dialogs.ShowValidationFormConfirmEmail(model);

        if (!go)
          return (int)ValidationReturnCodes.Canceled;

        if (string.IsNullOrWhiteSpace(model.License.Data.ValidationCode))
          return (int)ValidationReturnCodes.Canceled;

        clusterSerialNumbers.AddRange(model.License.Data.ClusterSerialNumbers);

        // Joins the key and validation code through License; its LicenseString is the validated
        // key handed back to the host.
        License lic = new License();
        lic.Key = new Key(model.License.Data.ProductLicense);
        lic.ValidationCode = new ValidationCode(model.License.Data.ValidationCode, model.License.Data.ValidationCodeInstallDate);

        validatedKey = lic.LicenseString;
      }
      catch (Exception)
      {
        return (int)ValidationReturnCodes.UnknownFailure;
      }

      return 0;

    }



    /// <summary>
    /// Parses the stored license string and asks the server to invalidate its validation code, then
    /// reports success. ReturnValidation skips the request when either part is blank, and nothing
    /// here catches an exception from the HTTP post.
    /// </summary>
    public virtual int OnDeleteLicense(string licenseKey, out string errorMessage)
    {
      License lic = new License(licenseKey);
      ZooCommon.Http.ReturnValidation(lic.Key.KeyString, lic.ValidationCode.ValidationCodeString);
      errorMessage = "";
      return 0;
    }

    /// <summary>
    /// Checks run in this order and the first failure wins: empty input, unparsable, not a concrete
    /// Key, evaluation edition, expired, educational, unknown product, then the subclass product,
    /// version and edition checks. For example, an expired evaluation key reports WrongEdition, not
    /// LicenseIsExpired.
    /// </summary>
    internal int ValidateProductKey(string productKey, out ZooPluginLicenseData licenseData, out string errorMessage)
    {
      licenseData = new ZooPluginLicenseData();
      if (string.IsNullOrEmpty(productKey))
      {
        errorMessage = "License key cannot be empty";
        return (int)ValidationReturnCodes.InvalidLicense;
      }

      License lic = new License();
      try {
        // The input is tried as a combined license string first; if that leaves the key invalid,
        // it is parsed again below as a bare key.
        lic.LicenseString = productKey;
      }
      catch (Exception) {
        // older file version 2004 and 3006 files won't validate a license string
        // but valid license keys will still work...

        // suppress error here because we can fall back to the license key.
      }

      if (!lic.Key.IsValid())
      {
        try {
          lic.Key = new Key(productKey);
        }
        catch (Exception)
        {
          //eat this error as well...
        }

        if (!lic.Key.IsValid())
        {
          errorMessage = "License key is not valid";
          return (int)ValidationReturnCodes.InvalidLicense;
        }
      }

      // The checks below need the concrete Key type; any other IKey implementation is rejected
      // with the same message as an unparsable key.
      Key key = lic.Key as Key;
      if (null == key) // could be a MajorKey
      {
        errorMessage = "License key is not valid";
        return (int)ValidationReturnCodes.InvalidLicense;
      }

      if (key.Edition == Edition.Evaluation)
      {
        errorMessage = "Evaluation license keys are not allowed.";
        return (int)ValidationReturnCodes.WrongEdition;
      }

      // The expiry check compares in local time, while DateToExpire below is stored in UTC.
      if (key.IsExpired())
      {
        errorMessage = "License key is expired";
        return (int)ValidationReturnCodes.LicenseIsExpired;
      }

      if (key.Edition == Edition.Educational)
      {
        errorMessage = "Educational license keys are not allowed.";
        return (int)ValidationReturnCodes.SingleUserEducationalNotAllowed;
      }

      if (key.Product == Product.Unknown) {
        errorMessage = "License key is not valid.";
        return (int)ValidationReturnCodes.InvalidCdKey;
      }

      // WrongProduct is the one failure that ValidateProductKeyUI shows in an error dialog.
      if (!ProductIsCorrect(key.Product)) {
        errorMessage = string.Format("Unexpected product: {0}", key.ProductString);
        return (int)ValidationReturnCodes.WrongProduct;
      }

      if (!VersionIsCorrect(key.Version)) {
        errorMessage = string.Format("Unexpected version: {0}", key.Version);
        return (int)ValidationReturnCodes.WrongVersion;
      }

      if (!EditionIsCorrect(key.Edition)) {
        errorMessage = string.Format("Unexpected edition: {0}", key.EditionString);
        return (int)ValidationReturnCodes.WrongEdition;
      }

      licenseData.ProductLicense = lic.LicenseString;
      licenseData.SerialNumber = key.SerialNumber;
      licenseData.LicenseCount = key.LicenseCount;
      // For example, ProductString "P", MajorVersion 7, MinorVersion 0 and EditionString "E" give
      // the title "P 7.0 E".
      licenseData.LicenseTitle = string.Format("{0} {1}.{2} {3}", key.ProductString, key.MajorVersion, key.MinorVersion, key.EditionString);

      // Beta keys that the subclass edition check lets through, as the version 6 and 7 classes do,
      // are marked Beta; everything else reaching this point becomes Release.
      switch (key.Edition)
      {
        case Edition.Beta:
          licenseData.BuildType = ZooPlugin.LicenseBuildType.Beta;
          break;
        case Edition.Evaluation:
          licenseData.BuildType = ZooPlugin.LicenseBuildType.Evaluation;
          break;
        default:
          licenseData.BuildType = ZooPlugin.LicenseBuildType.Release;
          break;
      }

      // Converted to UTC; left unset for other expiration methods.
      if (key.ExpirationMethod == ExpirationMethod.ExpirationDate)
        licenseData.DateToExpire = key.ExpirationDate.ToUniversalTime();

      errorMessage = "";
      return 0;
    }

    /// <summary>
    /// Public overload for callers that do not need the message text.
    /// </summary>
    public virtual int ValidateProductKey(string productKey, out ZooPluginLicenseData licenseData)
    {
      string errorMessage;
      return ValidateProductKey(productKey, out licenseData, out errorMessage);
    }

    /// <summary>
    /// Any int is cast to the enum, so values that are not members, such as 0 or -1, fall through
    /// to "Unexpected error."
    /// </summary>
    public string FormatErrorMessage(int messageId, System.Globalization.CultureInfo locale)
    {
      ValidationReturnCodes errorCode = (ValidationReturnCodes)messageId;
      switch (errorCode)
      {
        case ValidationReturnCodes.Success:
          return "Success.";
        case ValidationReturnCodes.KeyNotInitialized:
          return "CD-Key Not Initialized.";
        case ValidationReturnCodes.InvalidVersion:
          return "Invalid License Version.";
        case ValidationReturnCodes.InvalidChecksum:
          return "Checksum Failed.";
        case ValidationReturnCodes.InvalidHash:
          return "Invalid Hash.";
        case ValidationReturnCodes.ValidationCodeTooOld:
          return "Validation code expired.";
        case ValidationReturnCodes.ValidationCodeTooNew:
          return "Validation code not yet valid.";
        case ValidationReturnCodes.SetValidationCodeFailed:
          return "Failed to save validation code.";
        case ValidationReturnCodes.WriteToFileFailed:
          return "Unable to write to file.";
        case ValidationReturnCodes.HttpConnectionFailure:
          return "HTTP connection failure.";
        case ValidationReturnCodes.InvalidResponse:
          return "Invalid response from validation server.";
        case ValidationReturnCodes.InvalidLicense:
          return "License not valid.";
        case ValidationReturnCodes.UnknownFailure:
          return "Unknown Failure.";
        case ValidationReturnCodes.InvalidCdKey:
          return "CD-Key not valid.";
        case ValidationReturnCodes.TooManyValidations:
          return "This license has been validated too many times.";
        case ValidationReturnCodes.InvalidValidationCode:
          return "Validation code is not properly formatted.";
        case ValidationReturnCodes.InvalidExpirationDate:
          return "Expiration date is not valid.";
        case ValidationReturnCodes.ValidationServerError:
          return "Unexpected validation server error.";
        case ValidationReturnCodes.InvalidMachineId:
          return "Machine ID is not properly formatted.";
        case ValidationReturnCodes.InvalidLocaleId:
          return "Locale is not recognized.";
        case ValidationReturnCodes.InvalidTimeZone:
          return "Time zone is not recognized.";
        case ValidationReturnCodes.LicenseIsExpired:
          return "License is expired.";
        case ValidationReturnCodes.WrongProduct:
          return "License is for a different product.";
        case ValidationReturnCodes.WrongVersion:
          return "License is for a different version of this product.";
        case ValidationReturnCodes.WrongEdition:
          return "License is for a different edition of this product.";
        case ValidationReturnCodes.SingleUserEducationalNotAllowed:
          return "Single-user Educational license not supported.";
        case ValidationReturnCodes.InstallLicenseNotFound:
          return "InstallLicense.exe not found.";
        case ValidationReturnCodes.Canceled:
          return "License validation canceled.";
      }

      return "Unexpected error.";
    }

    /// <summary>
    /// Reports a released build; Rhino6Plugin and Rhino7Plugin override it with the same value.
    /// </summary>
    public virtual Boolean IsReleased
    {
      get
      {
        return true;
      }
    }
  }
}
