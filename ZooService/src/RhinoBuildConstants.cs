/*
 * Holds the build's version, build-time and license constants. The const fields are copied into
 * every assembly that compiles against them, so changing one means rebuilding those assemblies.
 * The readonly Guid fields and RegistryRoot are evaluated at run time.
 */
using System;
using Mindscape.Raygun4Net;

internal static class RhinoBuildConstants
{
  #region BUILD_CONSTANTS_SCOPE_START

  /// <summary>
  /// The leading parts of this string must agree with MAJOR_MINOR_VERSION_STRING,
  /// MAJOR_VERSION_STRING, MAJOR_VERSION and MINOR_VERSION, because nothing derives one of these
  /// from another.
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
  public const bool USE_COMMERCIAL_LICENSE = true;
    
  #region ProductionAnalyticsIDs

  public const string GoogleAnalyticsRhinoTrackingID = "UA-XXXXXX-XX";
  #endregion

  /// <summary>
  /// Registry key path under the current user or machine hive; with MAJOR_VERSION 7 this yields
  /// "Software\TelteRa\Rhinoceros\7.0", so the minor part is always ".0".
  /// </summary>
  public static string RegistryRoot
  {
    get
    {
      return $"Software\\TelteRa\\Rhinoceros\\{MAJOR_VERSION}.0";
    }
  }
  
  #endregion

  #region BUILD_CONSTANTS_LICENSE_GUIDS

  // {55500D41-3A41-4474-99B3-684032A4F4DF}
  public static readonly Guid LICENSE_GUID_V6_COMMERCIAL = new Guid(0x55500d41, 0x3a41, 0x4474, 0x99, 0xb3, 0x68, 0x40, 0x32, 0xa4, 0xf4, 0xdf);

  // {59FF75C9-9C71-4EF8-A290-6B590F3FC63A}
  public static readonly Guid LICENSE_GUID_V7_COMMERCIAL = new Guid(0x59ff75c9, 0x9c71, 0x4ef8, 0xa2, 0x90, 0x6b, 0x59, 0xf, 0x3f, 0xc6, 0x3a);

  // {06BB1079-5A56-47A1-AD6D-0B45183D894B}
  public static readonly Guid LICENSE_GUID_V6_WIP = new Guid(0x6bb1079, 0x5a56, 0x47a1, 0xad, 0x6d, 0xb, 0x45, 0x18, 0x3d, 0x89, 0x4b);

  // current license guid to use
  public static readonly Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V7_COMMERCIAL;
  // previous license guid
  public static readonly Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V6_COMMERCIAL;

  #endregion
} 
