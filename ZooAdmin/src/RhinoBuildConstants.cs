/*
 * Build-wide constants for the current major version. They cover license GUIDs, the version string
 * and its numeric parts, the build date and time, release flags and a registry root path derived
 * from MAJOR_VERSION.
 */
using System;
using Microsoft.Win32;

internal static class RhinoBuildConstants
{
  public static readonly Guid LICENSE_GUID_V6_COMMERCIAL = new Guid("55500D41-3A41-4474-99B3-684032A4F4DF");
  public static readonly Guid LICENSE_GUID_V7_COMMERCIAL = new Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A");
  public static readonly Guid LICENSE_GUID_V6_WIP = new Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");
  /// <summary>
  /// Static readonly initializers run in textual order, so these aliases must stay below the GUIDs
  /// they copy, or they would copy Guid.Empty.
  /// </summary>
  public static readonly Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V7_COMMERCIAL;
  public static readonly Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V6_COMMERCIAL;

  public static string RegistryRoot
  {
    get
    {
      // With MAJOR_VERSION 7 this yields "Software\TelteRa\Rhinoceros\7.0", so bumping the major
      // version moves the registry key.
      return "Software\\TelteRa\\Rhinoceros\\" + MAJOR_VERSION + ".0";
    }
  }

  /// <summary>
  /// VERSION_STRING is a separate literal, not built from MAJOR_VERSION and MINOR_VERSION, so the
  /// two must be kept in agreement by hand.
  /// </summary>
  public const string VERSION_STRING = "7.0.20307.16001";
  public const string MAJOR_MINOR_VERSION_STRING = "7.0";
  public const string MAJOR_VERSION_STRING = "7";
  public const int MAJOR_VERSION = 7;
  public const int MINOR_VERSION = 0;
  /// <summary>
  /// AboutForm builds a DateTime from YEAR, MONTH and DAY_OF_MONTH, so they must form a valid date
  /// or that dialog throws.
  /// </summary>
  public const int YEAR = 2020;
  public const int MONTH = 11;
  public const int DAY_OF_MONTH = 2;

  public const int HOUR = 16;
  public const int MINUTE = 0;
  public const bool PRE_RELEASE =    false;
  public const bool USE_COMMERCIAL_LICENSE = true;
  // Google Analytics
  public const string GoogleAnalyticsRhinoTrackingID  =  "UA-000000-00";
}
