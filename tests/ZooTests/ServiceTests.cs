using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Xunit;
using ZooCommon;
using ZooService;
using static ZooTests.ServiceFixture;

namespace ZooTests
{
  [Collection("service")]
  public class ServiceTests
  {
    private readonly ServiceFixture m_fixture;

    public ServiceTests(ServiceFixture fixture)
    {
      m_fixture = fixture;
    }

    private static ZooLicenseTable Table
    {
      get { return ZooLicenseTable.TheLicenseTable; }
    }

    /// <summary>
    /// Single throws when the serial is missing or held by several instances, so this is not used
    /// for multi-instance licences.
    /// </summary>
    private static ZooLicense Find(string serialNumber)
    {
      return Table.GetLicenses().Single(l => l.Data.SerialNumber == serialNumber);
    }

    [Fact]
    public void StartedServiceLoadsItsClusterAndLendsTheLicenceToOneWorkstation()
    {
      // Checked before Reset, which replaces the loaded table.
      Assert.Equal(new[] { "START-1" }, m_fixture.SerialNumbersAtStart);
      m_fixture.Reset(m_fixture.StartLicense);
      var client = Client();
      // Echo returns the service assembly version, not the text sent.
      Assert.Equal(typeof(ZooService.ZooService).Assembly.GetName().Version.ToString(), client.Echo("hello"));

      var alice = User("ws1", "alice");
      var license = client.LoanOutLicense(alice, Rhino7ProductId, 0, "Rhino 7");
      Assert.Equal(m_fixture.StartLicense.Data.SerialNumber, license.Data.SerialNumber);
      Assert.Equal(LicenseStateType.LoanedOut, license.Status.StateType);
      Assert.Equal("alice", license.Status.User.UserName);
      Assert.True(client.UpdateLicense(alice, license.Header));
      // State is kept in the cluster file only; no separate licence files are written.
      Assert.Empty(Directory.GetFiles(ZooServiceSettings.LicenseFolder, "*." + ZooServiceSettings.LicenseExtension));
      string clusterFile = Directory.GetFiles(ZooServiceSettings.LicenseFolder, "*." + ZooServiceSettings.ClusterExtension).Single();
      var status = ExtensionMethods.ReadLicenseCluster(clusterFile).Licenses.Single().Status;
      // UpdateLicense stamps DateUpdated later than DateAssigned, and this is read back from the
      // file.
      Assert.True(status.DateUpdated > status.DateAssigned);

      // The count is one, so a second workstation is refused with a fault naming the product
      // title.
      var fault = Assert.ThrowsAny<FaultException>(() => client.LoanOutLicense(User("ws2", "bob"), Rhino7ProductId, 0, "Rhino 7"));
      Assert.Equal("No Rhino 7 licenses available.", fault.Message);

      Assert.True(client.LoanInLicense(alice, license.Header));
      Assert.Equal(LicenseStateType.Available, Find(license.Data.SerialNumber).Status.StateType);
    }

    [Fact]
    public void AWorkstationWithSeveralProcessorsGetsALicencePerProcessorOrNone()
    {
      var server = User("srv1", "render");
      server.ProcessorCount = 2;
      m_fixture.Reset(MakeLicense("MP-1"));
      var client = Client();
      // Two processors need two instances: the single-count MP-1 is refused and stays Available.
      Assert.ThrowsAny<FaultException>(() => client.LoanOutLicense(server, Rhino7ProductId, 0, "Rhino 7"));
      Assert.Equal(LicenseStateType.Available, Find("MP-1").Status.StateType);

      var first = MakeLicense("MP-2", count: 2);
      var second = MakeLicense("MP-2", count: 2, instance: 1);
      second.Header.LicenseId = first.Header.LicenseId;
      m_fixture.Reset(first, second);
      // Both instances of MP-2 go to srv1 in one loan and come back together on loan-in.
      var license = client.LoanOutLicense(server, Rhino7ProductId, 0, "Rhino 7");
      Assert.All(Table.GetLicenses(), l => Assert.Equal("srv1", l.Status.User.HostName));
      Assert.True(client.LoanInLicense(server, license.Header));
      Assert.All(Table.GetLicenses(), l => Assert.Equal(LicenseStateType.Available, l.Status.StateType));
    }

    [Fact]
    public void CheckOutIsRefusedWhileDisabledAndLastsTheConfiguredIntervalCappedForEducational()
    {
      m_fixture.Reset(MakeLicense("CO-1"));
      var client = Client();
      var alice = User("ws1", "alice");
      var license = client.LoanOutLicense(alice, Rhino7ProductId, 0, "Rhino 7");
      var fault = Assert.ThrowsAny<FaultException>(() => client.CheckOutLicense(alice, license.Header));
      Assert.Equal("License check out not enabled on this Zoo server.", fault.Message);
      // A deliberate fault, not FaultException<ExceptionDetail>, which WCF gives for an unhandled
      // exception.
      Assert.IsNotType<FaultException<ExceptionDetail>>(fault);

      // Changed in process only; the config is not saved.
      ZooServiceConfig.TheServiceConfig.LicenseCheckOutEnabled = true;
      ZooServiceConfig.TheServiceConfig.LicenseCheckOutInterval = 60;
      var status = client.CheckOutLicense(alice, license.Header);
      Assert.Equal(LicenseStateType.CheckedOut, status.StateType);
      // Sixty days from the service's clock, so the upper bound taken just after cannot be
      // earlier; 59.9 allows about 2.4 hours of slack.
      Assert.InRange(status.DateToExpireCheckOut.Value.ToUniversalTime(), DateTime.UtcNow.AddDays(59.9), DateTime.UtcNow.AddDays(60));
      Assert.Equal(LicenseStateType.CheckedOut, Find("CO-1").Status.StateType);

      status = client.CheckInLicense(alice, license.Header);
      // Check-in goes back to LoanedOut, not Available; a loan-in is still needed.
      Assert.Equal(LicenseStateType.LoanedOut, status.StateType);
      Assert.Null(status.DateToExpireCheckOut);
      Assert.True(client.LoanInLicense(alice, license.Header));
      Assert.Equal(LicenseStateType.Available, Find("CO-1").Status.StateType);

      // Reset restores the default config, so check-out is set again; an Educational title is
      // capped at 30 days though 60 are configured.
      m_fixture.Reset(MakeLicense("CO-2", "Rhinoceros 7.0 Educational"));
      ZooServiceConfig.TheServiceConfig.LicenseCheckOutEnabled = true;
      ZooServiceConfig.TheServiceConfig.LicenseCheckOutInterval = 60;
      license = client.LoanOutLicense(alice, Rhino7ProductId, 0, "Rhino 7");
      status = client.CheckOutLicense(alice, license.Header);
      Assert.InRange(status.DateToExpireCheckOut.Value.ToUniversalTime(), DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30));
    }

    [Fact]
    public void RecoveryFreesSilentLoansAndDropsExpiredCheckOutsAndLicences()
    {
      // Checked out with expiry yesterday: one recovery pass makes it Available.
      var expiredCheckOut = MakeLicense("RC-2");
      expiredCheckOut.Status.StateType = LicenseStateType.CheckedOut;
      expiredCheckOut.Status.User = User("ws2", "bob");
      expiredCheckOut.Status.DateToExpireCheckOut = DateTime.UtcNow.AddDays(-1);
      m_fixture.Reset(MakeLicense("RC-1"), expiredCheckOut);
      var expiredLicense = MakeLicense("RC-3");
      expiredLicense.Data.DateToExpire = DateTime.UtcNow.AddMinutes(-1);
      // Added after loading, with a cluster file; recovery removes the expired licence and its
      // file.
      var expiredCluster = Table.AddLicense(expiredLicense, null);
      // With 2 attempts, a loan with no updates is still held after two passes and freed on the
      // third.
      ZooServiceConfig.TheServiceConfig.RecoveryAttempts = 2;

      var license = Client().LoanOutLicense(User("ws1", "alice"), Rhino7ProductId, 0, "Rhino 7");
      Assert.Equal("RC-1", license.Data.SerialNumber);

      Table.RecoverLicenses();
      Assert.Equal(LicenseStateType.Available, Find("RC-2").Status.StateType);
      Assert.DoesNotContain(Table.GetLicenses(), l => l.Data.SerialNumber == "RC-3");
      Assert.False(File.Exists(ClusterPath(expiredCluster.ClusterId)));

      Table.RecoverLicenses();
      Assert.Equal(LicenseStateType.LoanedOut, Find("RC-1").Status.StateType);
      Table.RecoverLicenses();
      Assert.Equal(LicenseStateType.Available, Find("RC-1").Status.StateType);
    }

    [Fact]
    public void LoadingDropsExpiredLicencesDeletesBadFilesAndRebuildsMissingInstances()
    {
      // LD-2 expired: loading drops it, and the kept file is rewritten with one licence.
      var kept = new ZooLicenseCluster(MakeLicense("LD-1"));
      var expired = MakeLicense("LD-2");
      expired.Data.DateToExpire = DateTime.UtcNow.AddDays(-1);
      kept.Add(expired);
      // A cluster whose only licence expired: its file is gone once the table is uninitialized,
      // and no empty cluster is loaded again.
      var lapsed = MakeLicense("LD-5");
      lapsed.Data.DateToExpire = DateTime.UtcNow.AddDays(-1);
      var lapsedCluster = new ZooLicenseCluster(lapsed);
      string damaged = ClusterPath(Guid.NewGuid());
      string misnamed = ClusterPath(Guid.NewGuid());
      // Has kept's file name, but the assert on kept below shows it does not replace the current
      // file's licences.
      string previous = Path.Combine(ZooServiceSettings.PreviousVersionLicenseFolder, Path.GetFileName(ClusterPath(kept.ClusterId)));

      m_fixture.Reload(() =>
      {
        WriteCluster(kept);
        WriteCluster(lapsedCluster);
        // Written as one instance of a count of 3; loading rebuilds instances 1 and 2.
        WriteCluster(new ZooLicenseCluster(MakeLicense("LD-4", count: 3)));
        // Bytes that are not an encrypted cluster: the file is deleted on load.
        File.WriteAllBytes(damaged, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 });
        // A valid cluster under a name other than its id is deleted, and LD-3 is not loaded.
        Assert.True(ZooLicenseHelper.WriteObjectToEncryptedFile(new ZooLicenseCluster(MakeLicense("LD-3")), misnamed, false));
        Directory.CreateDirectory(ZooServiceSettings.PreviousVersionLicenseFolder);
        Assert.True(ZooLicenseHelper.WriteObjectToEncryptedFile(new ZooLicenseCluster(MakeLicense("LD-6")), previous, false));
      });
      // Removed after loading so later reloads do not find it.
      File.Delete(previous);

      Assert.Equal(new[] { "LD-1" }, Table.GetCluster(kept.ClusterId).Licenses.Select(l => l.Data.SerialNumber));
      var reread = ExtensionMethods.ReadLicenseCluster(ClusterPath(kept.ClusterId));
      Assert.Single(reread.Licenses);
      Assert.False(File.Exists(damaged));
      Assert.False(File.Exists(misnamed));
      Assert.DoesNotContain(Table.GetLicenses(), l => l.Data.SerialNumber == "LD-3");
      var instances = Table.GetLicenses().Where(l => l.Data.SerialNumber == "LD-4").Select(l => l.Header.LicenseInstance).OrderBy(i => i);
      Assert.Equal(new[] { 0, 1, 2 }, instances);

      Table.Uninitialize();
      Assert.False(File.Exists(ClusterPath(lapsedCluster.ClusterId)));
      Table.Initialize();
      Assert.DoesNotContain(Table.GetClusters(), c => 0 == c.Licenses.Count);
    }

    [Fact]
    public void UsageTrackingWritesLoansAndRefusalsToTheUsageFile()
    {
      m_fixture.Reset(MakeLicense("US-1"));
      var config = ZooServiceConfig.TheServiceConfig;
      config.UsageTrackingEnabled = true;
      config.UsageTrackingType = UsageTrackingEnum.Daily;
      var client = Client();
      var alice = User("ws1", "alice");
      var license = client.LoanOutLicense(alice, Rhino7ProductId, 0, "Rhino 7");
      // The refusal is logged as NotAvailable with the Release build type that was asked for.
      Assert.ThrowsAny<FaultException>(() => client.LoanOutLicense(User("ws2", "bob"), Rhino7ProductId, (int)LicenseBuildType.Release, "Rhino 7"));
      Assert.True(client.LoanInLicense(alice, license.Header));

      // Flushes the queue now instead of waiting for the recovery timer.
      ZooUsageQueue.TheUsageQueue.Write();
      string file = config.UsageTrackingFile();
      Assert.EndsWith(DateTime.Now.ToString("yyyyMMdd") + ".csv", file);
      var lines = File.ReadAllLines(file);
      Assert.StartsWith("Date,", lines[0]);
      // The header plus three events.
      Assert.Equal(4, lines.Length);
      Assert.Contains("\"LoanOut\",\"ws1\",\"alice\",\"Rhinoceros 7.0 Commercial\"", lines[1]);
      Assert.Contains("\"NotAvailable\",\"ws2\",\"bob\",\"Rhinoceros 7.0 Commercial\",\"Release\"", lines[2]);
      Assert.Contains("\"LoanIn\",\"ws1\",\"alice\"", lines[3]);
      client.LoanOutLicense(alice, Rhino7ProductId, 0, "Rhino 7");
      ZooUsageQueue.TheUsageQueue.Write();
      lines = File.ReadAllLines(file);
      // A second Write appends one line and does not repeat the header.
      Assert.Equal(5, lines.Length);
      Assert.Single(lines, l => l.StartsWith("Date,"));

      config.UsageTrackingType = UsageTrackingEnum.Monthly;
      // Monthly files are named for the first of the month.
      Assert.EndsWith(DateTime.Now.ToString("yyyyMM") + "01.csv", config.UsageTrackingFile());
      config.UsageTrackingType = UsageTrackingEnum.Weekly;
      // Weekly files are named for the Sunday that starts the week (Sunday is 0): a Wednesday the
      // 10th gives the 7th.
      Assert.EndsWith(DateTime.Now.AddDays(-(int)DateTime.Now.DayOfWeek).ToString("yyyyMMdd") + ".csv", config.UsageTrackingFile());
    }

    [Fact]
    public void StatusPageListsTheLoanedLicenceWithItsComputerAndUser()
    {
      // An empty table gives the no-licences text.
      m_fixture.Reset();
      var web = new WebClient();
      Assert.Contains("There are no licenses", web.DownloadString("http://localhost/Status"));

      m_fixture.Reset(MakeLicense("WEB-1"));
      // The "&" in the user name checks HTML encoding; the serial cell also shows the instance,
      // "WEB-1 (0)".
      Client().LoanOutLicense(User("ws1", "alice & bob"), Rhino7ProductId, 0, "Rhino 7");
      string page = web.DownloadString("http://localhost/Status");
      Assert.StartsWith("text/html", web.ResponseHeaders[HttpResponseHeader.ContentType]);
      Assert.Contains("<td>Rhinoceros 7.0 Commercial</td><td>Release</td><td>WEB-1 (0)</td><td>Loaned Out</td><td>ws1</td><td>alice &amp; bob</td>", page);
    }

    [Fact]
    public void AdminServiceListsPluginsAndLicences()
    {
      var one = MakeLicense("AD-1");
      m_fixture.Reset(one, MakeLicense("AD-2"));
      var admin = new ZooAdminService();

      var plugins = admin.GetPlugins();
      Assert.Equal(11, plugins.Count);
      Assert.Equal(">RH7\\0-AAAA-AAAA-AAAA-AAAA-AAAA", plugins.Single(p => p.ProductTitle == "Rhino 7").ProductKeyTextMask);

      Assert.Equal(2, admin.GetLicenseCount());
      Assert.Equal(new[] { "AD-1", "AD-2" }, admin.GetLicenses().Select(l => l.Data.SerialNumber).OrderBy(s => s));
      var cluster = admin.GetLicenseClusters().Single(c => c.Licenses[0].Data.SerialNumber == "AD-1");
      // In process, the same object comes back, not a copy.
      Assert.Same(cluster, admin.GetLicenseCluster(cluster.ClusterId));
    }

    [Fact]
    public void AdminServiceAddsNoLicenceWithoutAValidKey()
    {
      var existing = MakeLicense("AK-1");
      m_fixture.Reset(existing);
      var admin = new ZooAdminService();
      var rhino7 = admin.GetPlugins().Single(p => p.ProductTitle == "Rhino 7");

      // An empty key gives null without a fault; any other key is refused by the product-key
      // check.
      Assert.Null(admin.AddLicense(rhino7, "", "Owner", "Organization", null));
      var fault = Assert.Throws<FaultException>(() => admin.AddLicense(rhino7, "RH70-ABCD-EFGH-IJKL-MNOP-QRST", "Owner", "Organization", null));
      Assert.Equal("License not valid. (800)", fault.Message);

      // A licence with the same ProductLicense text as one already held is refused, even by the
      // table itself.
      var sameKey = MakeLicense("AK-1");
      sameKey.Data.ProductLicense = existing.Data.ProductLicense;
      Assert.Throws<FaultException>(() => Table.AddLicense(sameKey, null));
      Assert.Equal(1, admin.GetLicenseCount());
    }

    [Fact]
    public void AdminServiceDeletesAvailableLicencesAndRecoversLoanedOnes()
    {
      var licenses = new[] { MakeLicense("DL-1"), MakeLicense("DL-2") };
      m_fixture.Reset(licenses);
      var admin = new ZooAdminService();
      // Which licence gets loaned is not fixed, so it is found by serial.
      string loanedSerial = Client().LoanOutLicense(User("ws1", "alice"), Rhino7ProductId, 0, "Rhino 7").Data.SerialNumber;
      var loaned = licenses.Single(l => l.Data.SerialNumber == loanedSerial);
      var available = licenses.Single(l => l != loaned);
      var availableCluster = admin.GetLicenseClusters().Single(c => c.Licenses[0].Data.SerialNumber == available.Data.SerialNumber);

      // Returns the number deleted: 1 for the available licence (its file goes too), 0 for the
      // loaned one, which is kept.
      Assert.Equal(1, admin.DeleteLicense(available.Header));
      Assert.False(File.Exists(ClusterPath(availableCluster.ClusterId)));
      Assert.Equal(0, admin.DeleteLicense(loaned.Header));
      Assert.Equal(new[] { loanedSerial }, admin.GetLicenses().Select(l => l.Data.SerialNumber));

      Assert.True(admin.ForceRecoverLicense(loaned.Header));
      Assert.Equal(LicenseStateType.Available, Find(loanedSerial).Status.StateType);
      // False once the licence is already Available.
      Assert.False(admin.ForceRecoverLicense(loaned.Header));
    }

    [Fact]
    public void AdminServiceSavesTheConfigRebindsAndReportsUpdates()
    {
      m_fixture.Reset();
      var admin = new ZooAdminService();
      var config = admin.GetServiceConfig();
      config.LicenseCheckOutEnabled = true;
      config.RecoveryAttempts = 30;
      // Counted before saving, because the event log also holds entries from earlier runs.
      int bindings = ListeningEntries();
      Assert.True(admin.SetServiceConfig(config));

      var saved = new ZooServiceConfig();
      Assert.True(saved.Read(ZooServiceSettings.ConfigFile));
      Assert.Equal(30, saved.RecoveryAttempts);
      Assert.True(saved.LicenseCheckOutEnabled);
      // ValidLicenseClients is saved with the default value.
      Assert.Equal(new[] { ZooServiceSettings.DefaultLicenseClients }, saved.ValidLicenseClients);
      Assert.Equal(30, admin.GetServiceConfig().RecoveryAttempts);
      // Rebinding happens later: waits up to 10 s (100 × 100 ms) for a new "Listening on host"
      // entry, then 1 s more before calling.
      for (int wait = 0; wait < 100 && ListeningEntries() == bindings; wait++)
        Thread.Sleep(100);
      Assert.Equal(bindings + 1, ListeningEntries());
      Thread.Sleep(1000);
      Assert.False(string.IsNullOrEmpty(Client().Echo("rebound")));

      string folder = TelteRaUpdateClient.ClientChannel.DownloadFolder(Program.AssemblyGuid);
      Directory.CreateDirectory(folder);
      EmptyFolder(folder);
      // A version above the service's own, so the update client reports it.
      File.WriteAllText(Path.Combine(folder, "99.1.0.0.msi"), "");
      var update = admin.GetUpdateStatus();
      Assert.True(update.IsUpdateAvailable);
      Assert.Equal("99.1.0.0", update.AvailableVersion);
    }

    /// <summary>
    /// How many times the service has logged binding its client endpoint.
    /// </summary>
    private static int ListeningEntries()
    {
      // Reads this machine's event log named in the settings.
      var log = new EventLog(ZooServiceSettings.EventLogName);
      return log.Entries.Cast<EventLogEntry>().Count(e => e.Message.StartsWith("Listening on host"));
    }
  }
}
