/*
 * Build-wide constants: version strings and numbers, a build timestamp, a prerelease flag, a
 * registry root and license identifiers.
 */
using System;

static class RhinoBuildConstants
{
  /// <summary>
  /// The three strings are written out by hand, so they must be kept in step with MAJOR_VERSION and
  /// MINOR_VERSION.
  /// </summary>
  public const string VERSION_STRING = "7.0.20307.16001";
  public const string MAJOR_MINOR_VERSION_STRING = "7.0";
  public const string MAJOR_VERSION_STRING = "7";

  public const int MAJOR_VERSION = 7;
  public const int MINOR_VERSION = 0;
  public const int YEAR = 2020;
  public const int MONTH = 11;
  public const int DAY_OF_MONTH = 2;
  public const int HOUR = 16;
  public const int MINUTE = 0;

  public const bool PRE_RELEASE = false;

  /// <summary>
  /// Always appends ".0" to MAJOR_VERSION, so with 7 the path ends in "7.0" whatever MINOR_VERSION
  /// is.
  /// </summary>
  public static string RegistryRoot { get { return string.Format(@"Software\McNeel\Rhinoceros\{0}.0", MAJOR_VERSION); } }
  public static readonly Guid LICENSE_GUID_V6_COMMERCIAL = new Guid("55500D41-3A41-4474-99B3-684032A4F4DF"); // Rhino 6
  public static readonly Guid LICENSE_GUID_V7_COMMERCIAL = new Guid("59FF75C9-9C71-4EF8-A290-6B590F3FC63A"); // Rhino 7
  public static readonly Guid LICENSE_GUID_V6_WIP = new Guid("06BB1079-5A56-47A1-AD6D-0B45183D894B");

  /// <summary>
  /// Points at the version 7 and version 6 commercial identifiers, which equal the RhinoPluginId
  /// values of Rhino7Plugin and Rhino6Plugin.
  /// </summary>
  public static readonly Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V7_COMMERCIAL;
  public static readonly Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V6_COMMERCIAL;

  public const bool USE_COMMERCIAL_LICENSE = true;

  public const string GoogleAnalyticsRhinoTrackingID = "<GOOGLE_ANALYTICS_TRACKING_ID>";
}
