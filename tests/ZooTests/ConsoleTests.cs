using System;
using System.Linq;
using Eto.Forms;
using Xunit;
using ZooAdmin;
using ZooAdmin.ViewModels;
using ZooCommon;

namespace ZooTests
{
  public class ConsoleTests
  {
    /// <summary>
    /// One cluster holding the licences in the order given.
    /// </summary>
    private static ZooLicenseCluster Cluster(params ZooLicense[] licenses)
    {
      var cluster = new ZooLicenseCluster();
      foreach (var license in licenses)
        cluster.Add(license);
      return cluster;
    }

    [Fact]
    public void LicenseTableBuildsAChildRowPerLicenceAndSortsByColumn()
    {
      var table = new LicenseTable();
      // Three instances of B-1 (count 3) in one cluster give one row with three children, while
      // one-licence clusters get no child rows.
      table.AddLicense(Cluster(ServiceFixture.MakeLicense("B-1", count: 3), ServiceFixture.MakeLicense("B-1", count: 3, instance: 1), ServiceFixture.MakeLicense("B-1", count: 3, instance: 2)));
      table.AddLicense(Cluster(ServiceFixture.MakeLicense("C-1")));
      table.AddLicense(Cluster(ServiceFixture.MakeLicense("A-1", "Bongo 2.0 Commercial")));
      // Rows are sorted by serial number, whatever the order they were added in: A, B, C.
      table.SortByColumn = LicenseTableColumn.SerialNo;
      table.SortAscending = true;

      var rows = table.TreeGridItems.Cast<LicenseClusterGridItem>().ToList();
      Assert.Equal(new[] { "A-1", "B-1", "C-1" }, rows.Select(r => r.GetValue((int)LicenseTableColumn.SerialNo)));
      Assert.Equal(3, rows[1].Children.Count);
      Assert.Empty(rows[0].Children);
      Assert.Equal("Bongo 2.0 Commercial", rows[0].GetValue((int)LicenseTableColumn.Product));
      // Newly made licences show as Available.
      Assert.Equal("Available", ((TreeGridItem)rows[1].Children[2]).GetValue((int)LicenseTableColumn.State));
      // Updating a licence the table does not hold must neither throw nor add a row; the later
      // assert still sees three rows.
      table.UpdateLicense(new ZooAdminStatus { LicenseHeader = ServiceFixture.MakeLicense("E-1").Header });

      // Changing only the direction re-sorts the rows.
      table.SortAscending = false;
      rows = table.TreeGridItems.Cast<LicenseClusterGridItem>().ToList();
      Assert.Equal(new[] { "C-1", "B-1", "A-1" }, rows.Select(r => r.GetValue((int)LicenseTableColumn.SerialNo)));
    }

    [Fact]
    public void DeleteLicensesRemovesEveryClusterOfTheLicenceId()
    {
      var first = ServiceFixture.MakeLicense("D-1", count: 2);
      var second = ServiceFixture.MakeLicense("D-1", count: 2, instance: 1);
      // Same LicenseId, separate cluster: deleting by header must remove both clusters and leave
      // only D-2.
      second.Header.LicenseId = first.Header.LicenseId;
      var other = Cluster(ServiceFixture.MakeLicense("D-2"));
      var table = new LicenseTable();
      table.AddLicense(Cluster(first));
      table.AddLicense(Cluster(second));
      table.AddLicense(other);

      table.DeleteLicenses(first.Header);
      Assert.Equal(new[] { other }, table);
    }

    [Fact]
    public void PluginTableMatchesAGuidOnlyAgainstIdsAndOtherTextAgainstTitles()
    {
      // A shared singleton, so it is cleared before and after to keep plug-ins from leaking into
      // other tests.
      var table = PluginTable.ThePluginTable;
      table.Clear();
      var rhino = new ZooPluginHeader { ZooPluginId = Guid.NewGuid(), ProductTitle = "Rhino 7" };
      var guidTitle = Guid.NewGuid().ToString();
      var oddlyNamed = new ZooPluginHeader { ZooPluginId = Guid.NewGuid(), ProductTitle = guidTitle };
      Assert.True(table.AddPlugin(rhino));
      Assert.True(table.AddPlugin(oddlyNamed));
      // A second plug-in with the same id is refused, whatever its title.
      Assert.False(table.AddPlugin(new ZooPluginHeader { ZooPluginId = rhino.ZooPluginId, ProductTitle = "again" }));

      Assert.Same(rhino, table.FindPlugin(rhino.ZooPluginId.ToString()));
      // Title matching ignores case.
      Assert.Same(rhino, table.FindPlugin("RHINO 7"));
      // A guid in braces ("B" format) still matches the id.
      Assert.Same(oddlyNamed, table.FindPlugin(oddlyNamed.ZooPluginId.ToString("B")));
      // Text that parses as a guid is matched only against ids, never titles, so the plug-in
      // titled with a guid is not found by it.
      Assert.Null(table.FindPlugin(guidTitle));
      table.Clear();
    }

    [Fact]
    public void OptionsFormRoundTripsTheConfigWithAllForEveryAddress()
    {
      var config = new ZooServiceConfig
      {
        RecoveryAttempts = 20,
        UsageTrackingEnabled = true,
        UsageTrackingType = UsageTrackingEnum.Monthly,
        LicenseCheckOutEnabled = true,
        LicenseCheckOutLimited = false,
        LicenseCheckOutInterval = 10,
        ListenOnIpAddress = "localhost"
      };
      var viewModel = new OptionsFormViewModel(config);
      // "localhost" in the config shows as "All" in the form.
      Assert.Equal("All", viewModel.ListenOnIpAddress);
      // Monthly is index 2 in the form; Daily is 0.
      Assert.Equal(2, viewModel.UsageTrackingType);
      Assert.True(viewModel.EnableLicenseCheckOutLimitedControl);
      // The interval control stays off while check-out is not limited.
      Assert.False(viewModel.EnableLicenseCheckOutIntervalControl);

      viewModel.RecoveryAttempts = 25;
      viewModel.UsageTrackingType = 0;
      viewModel.LicenseCheckOutLimited = true;
      viewModel.ListenOnIpAddress = "127.0.0.1";
      Assert.True(viewModel.EnableLicenseCheckOutIntervalControl);
      viewModel.CollectValues();
      Assert.Equal(25, config.RecoveryAttempts);
      Assert.Equal(UsageTrackingEnum.Daily, config.UsageTrackingType);
      Assert.True(config.LicenseCheckOutLimited);
      // Not changed in the form, so the config keeps 10.
      Assert.Equal(10, config.LicenseCheckOutInterval);
      Assert.Equal("127.0.0.1", config.ListenOnIpAddress);

      viewModel.ListenOnIpAddress = "All";
      viewModel.CollectValues();
      // "All" is written back as "localhost".
      Assert.Equal("localhost", config.ListenOnIpAddress);

      // DefaultValues resets only the view model; the config keeps 25 until CollectValues runs.
      viewModel.DefaultValues();
      Assert.Equal(15, viewModel.RecoveryAttempts);
      Assert.False(viewModel.UsageTrackingEnabled);
      Assert.False(viewModel.EnableUsageTrackingTypeControl);
      Assert.Equal(25, config.RecoveryAttempts);
    }
  }
}
