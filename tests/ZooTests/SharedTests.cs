using System;
using System.Collections.Generic;
using System.Globalization;
using NorsaTia;
using Xunit;
using ZooCommon;
using ZooPlugin;

namespace ZooTests
{
  public class SharedTests
  {
    /// <summary>
    /// Well-formed but never issued, so every check below refuses it, except the legacy UI step,
    /// which passes it through.
    /// </summary>
    private const string MadeUpKey = "RH70-ABCD-EFGH-IJKL-MNOP-QRST";

    [Fact]
    public void ProductPluginRefusesKeysWithItsOwnMessages()
    {
      var plugin = new Rhino7Plugin();
      ZooPluginLicenseData data;
      string message;
      Assert.Equal(800, plugin.ValidateProductKey("", out data, out message));
      Assert.Equal("License key cannot be empty", message);
      Assert.Equal(800, plugin.ValidateProductKey(MadeUpKey, out data, out message));
      Assert.Equal("License key is not valid", message);
      Assert.False(ZooPluginLicenseData.IsValid(data));
      Assert.Equal("License not valid.", plugin.FormatErrorMessage(800, new CultureInfo(1033)));
      // An error code the plugin does not know falls back to the generic text.
      Assert.Equal("Unexpected error.", plugin.FormatErrorMessage(1, new CultureInfo(1033)));

      string validatedKey;
      List<string> clusterSerialNumbers;
      Assert.Equal(800, ((IZooPlugin3)plugin).ValidateProductKeyUI(MadeUpKey, out validatedKey, out clusterSerialNumbers));
      Assert.Null(validatedKey);

      // The legacy plugin's UI step accepts any key and echoes it back; the refusal comes only
      // from ValidateProductKey.
      IZooPlugin legacy = new Flamingo30PlugIn();
      Assert.Equal(0, legacy.ValidateProductKeyUI(MadeUpKey, out validatedKey));
      Assert.Equal(MadeUpKey, validatedKey);
      Assert.Equal(800, legacy.ValidateProductKey(validatedKey, out data));
    }

    [Fact]
    public void HeadersAreEqualWithOrWithoutTheirInstance()
    {
      var first = ServiceFixture.MakeLicense("H-1").Header;
      var second = new ZooLicenseHeader { PluginId = first.PluginId, LicenseId = first.LicenseId, ProductId = first.ProductId, BuildType = first.BuildType, LicenseInstance = 1 };
      Assert.False(first.Equals(second));
      // Passing true leaves LicenseInstance out of equality; plain Equals, CompareTo and
      // ServerFileName all include it.
      Assert.True(first.Equals(second, true));
      Assert.NotEqual(0, first.CompareTo(second));
      Assert.NotEqual(first.ServerFileName(), second.ServerFileName());

      second.LicenseInstance = first.LicenseInstance;
      Assert.True(first.Equals(second));
      Assert.Equal(0, first.CompareTo(second));
      Assert.Equal(first.GetHashCode(), second.GetHashCode());
      // With every field equal, ToString gives the same text as the server file name.
      Assert.Equal(first.ToString(), second.ServerFileName());

      // BuildType still counts even when the instance is ignored.
      second.BuildType = ZooCommon.LicenseBuildType.Beta;
      Assert.False(first.Equals(second, true));
      Assert.NotEqual(0, first.CompareTo(second));
    }

    [Fact]
    public void LicenceDataIsEqualOnItsKey()
    {
      var data = ServiceFixture.MakeLicense("K-1").Data;
      // Title and count differ, yet the two are equal, because only the product licence and serial
      // number are compared.
      var same = new ZooLicenseData { ProductLicense = data.ProductLicense, SerialNumber = "K-1", LicenseTitle = "another title", LicenseCount = 5 };
      Assert.True(data.Equals(same));
      same.SerialNumber = "K-2";
      Assert.False(data.Equals(same));
    }

    [Fact]
    public void StatusInitializesToAvailableAndCheckOutsAndLicencesExpireByDate()
    {
      var status = new ZooLicenseStatus { StateType = LicenseStateType.CheckedOut, User = ServiceFixture.User("ws1", "alice"), DateAssigned = DateTime.UtcNow };
      status.Sessions[7] = 2;
      status.DateToExpireCheckOut = DateTime.UtcNow.AddMinutes(-1);
      Assert.True(status.IsCheckOutExpired());
      status.DateToExpireCheckOut = DateTime.UtcNow.AddDays(1);
      Assert.False(status.IsCheckOutExpired());
      // A null check-out date means the check-out never expires.
      status.DateToExpireCheckOut = null;
      Assert.False(status.IsCheckOutExpired());

      status.Initialize();
      Assert.Equal(LicenseStateType.Available, status.StateType);
      Assert.False(status.User.IsValid());
      Assert.Empty(status.Sessions);
      Assert.Null(status.DateAssigned);

      var data = new ZooLicenseData();
      // Without DateToExpire a licence never expires.
      Assert.False(data.LicenseExpires());
      Assert.False(data.IsLicenseExpired());
      data.DateToExpire = DateTime.UtcNow.AddDays(1);
      Assert.True(data.LicenseExpires());
      Assert.False(data.IsLicenseExpired());
      data.DateToExpire = DateTime.UtcNow.AddMinutes(-1);
      Assert.True(data.IsLicenseExpired());
    }
  }
}
