/*
 * Holds compile-time build identity: version numbers and strings, build timestamp fields, release
 * and licensing flags, and license GUIDs, with current and previous license IDs aliased from the
 * version-specific ones.
 */
using System;

internal static class RhinoBuildConstants
{
    public const string VERSION_STRING = @"7.0.20307.16001";
    public const string MAJOR_MINOR_VERSION_STRING = @"7.0";
    public const string MAJOR_VERSION_STRING = @"7";
    public const int MAJOR_VERSION = 7;
    public const int MINOR_VERSION = 0;

    /// <summary>
    /// Built on each access from MAJOR_VERSION, so 7 gives a path ending in 7.0; the minor part is
    /// a literal .0, not MINOR_VERSION.
    /// </summary>
    public static string RegistryRoot => String.Format(@"Software\TelteRa\Rhinoceros\{0}.0", MAJOR_VERSION);

    public const int YEAR = 2020;
    public const int MONTH = 11;
    public const int DAY_OF_MONTH = 2;
    public const int HOUR = 16;
    public const int MINUTE = 00;
    public const bool PRE_RELEASE = false;

    public const bool USE_COMMERCIAL_LICENSE = true;

    public static readonly Guid LICENSE_GUID_V6_COMMERCIAL = new Guid("{55500D41-3A41-4474-99B3-684032A4F4DF}");
    public static readonly Guid LICENSE_GUID_V7_COMMERCIAL = new Guid("{59FF75C9-9C71-4EF8-A290-6B590F3FC63A}");
    public static readonly Guid LICENSE_GUID_V6_WIP = new Guid("{06BB1079-5A56-47A1-AD6D-0B45183D894B}");

    /// <summary>
    /// Static readonly fields initialize in textual order, so this copies the already-set V7 value.
    /// </summary>
    public static readonly Guid LICENSE_GUID_THIS_VERSION = LICENSE_GUID_V7_COMMERCIAL;
    public static readonly Guid LICENSE_GUID_PREV_VERSION = LICENSE_GUID_V6_COMMERCIAL;

    public const string GoogleAnalyticsRhinoTrackingID = @"UA-XXXXXX-X";

}
