/*
 * Drives the parent form of a license administration console: it exposes an enabled flag and an
 * icon for each toolbar command, runs the command handlers, and keeps a tree grid bound to a
 * LicenseTable. Handlers that need the service first check that it is running; if it is not, they
 * re-announce every service-dependent flag so the toolbar catches up. All service calls go through
 * an AdminChannel that is created, used and disposed within one handler. A UI timer calls the
 * refresh handler periodically, and CreateLicenseTable must run before any member that reads the
 * grid or the table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.ServiceModel;

using Eto.Drawing;
using Eto.Forms;
using TelteRaUpdateClient;
using ZooCommon;

namespace ZooAdmin.ViewModels
{
  internal class MainFormViewModel : ViewModelBase
  {
    /// <summary>
    /// Owner form passed to every modal dialog and message box so they open over it.
    /// </summary>
    private readonly MainForm m_parent;
    /// <summary>
    /// Static and public, so a second view model would overwrite the reference to the first one's
    /// timer. OnQuitCommand disposes whichever timer is stored here.
    /// </summary>
    public static UITimer RefreshTimer;

    /// <summary>
    /// Set by CreateLicenseTable. Until then it is null, so the selection getters and the refresh
    /// path cannot use it.
    /// </summary>
    private TreeGridView TreeGridView { get; set; }
    public LicenseTable LicenseTable { get; private set; }

    /// <summary>
    /// Starts the refresh timer at once, before CreateLicenseTable has supplied a grid or table. A
    /// tick that arrives before then fails inside OnRefreshCommand's try block and is silently
    /// discarded.
    /// </summary>
    public MainFormViewModel(MainForm parent)
    {
      m_parent = parent;

      // Seems to be the only way to run a timer on the UI thread?
      RefreshTimer = new UITimer {Interval = 60};
      // Eto's UITimer interval is in seconds, so the license list is reloaded from the service
      // about once a minute while the form is open.
      RefreshTimer.Elapsed += OnRefreshTimerElapsed;
      RefreshTimer.Start();
    }

    /// <summary>
    /// Creates the table and wires its events only on the first call. Every call rebinds
    /// TreeGridView, but the SelectionChanged handler stays attached only to the first grid passed
    /// in. It always returns true, because the table is non-null once the first block has run.
    /// </summary>
    public bool CreateLicenseTable(TreeGridView parent)
    {
      if (LicenseTable == null)
      {
        LicenseTable = new LicenseTable();
        LicenseTable.OnLicenseListChanged += OnLicenseListChanged;
        parent.SelectionChanged += (sender, args) => { OnSelectionChanged(); };
      }
      TreeGridView = parent;
      return (LicenseTable != null);
    }

    /// <summary>
    /// Rebinds the grid to the table's current items whenever the table reports a change, so the
    /// rows on screen follow the table.
    /// </summary>
    private void OnLicenseListChanged()
    {
      TreeGridView.DataStore = LicenseTable.TreeGridItems;
      TreeGridView.ReloadData();
    }

    // Called from the main TreeGrid to signal changes in selected items
    // Raise property change event for displayed item commands
    // that change state when the selection changes.
    public void OnSelectionChanged()
    {
      // Only the three commands whose enabled state depends on the selection are re-announced
      // here. The service-dependent ones are handled by ServiceStateChanged.
      RaisePropertyChanged(() => DeleteCommandEnabled);
      RaisePropertyChanged(() => DeleteCommandImage);

      RaisePropertyChanged(() => PropertiesCommandEnabled);
      RaisePropertyChanged(() => PropertiesCommandImage);

      RaisePropertyChanged(() => RecoverCommandEnabled);
      RaisePropertyChanged(() => RecoverCommandImage);
    }

    /// <summary>
    /// Rebuilt from the grid on every read, so each use (e.g. Count() then First()) walks the
    /// selection again. A plain license row contributes its License. A cluster row contributes its
    /// cluster's first license only when its Children count is exactly 0; a null Children list
    /// fails the comparison and adds nothing.
    /// </summary>
    IEnumerable<ZooLicense> SelectedLicenses
    {
      get
      {
        // Could be multiple selections of child or parent items
        List<ZooLicense> selectedLicenses = new List<ZooLicense>();
        foreach (TreeGridItem item in TreeGridView.SelectedItems)
        {
          LicenseGridItem selectedItem = item as LicenseGridItem;
          if (selectedItem != null)
          {
            selectedLicenses.Add(selectedItem.License);
          }

          LicenseClusterGridItem clusterGridItem = item as LicenseClusterGridItem;
          if (clusterGridItem?.Children?.Count == 0)
          {
            // First() throws if such a childless cluster holds no licenses. Note that this row is
            // also picked up by SelectedClusters, so its licenses can be collected twice.
            selectedLicenses.Add(clusterGridItem.Cluster.Licenses.First());
          }
        }
        return selectedLicenses;
      }
    }

    /// <summary>
    /// Collects every selected cluster row whether or not it has children. It does not include
    /// plain license rows.
    /// </summary>
    IEnumerable<ZooLicenseCluster> SelectedClusters
    {
      get
      {
        List<ZooLicenseCluster> selectedClusters = new List<ZooLicenseCluster>();
        foreach (var item in TreeGridView.SelectedItems)
        {
          LicenseClusterGridItem selectedItem = item as LicenseClusterGridItem;
          if (selectedItem != null)
          {
            selectedClusters.Add(selectedItem.Cluster);
          }
        }
        return selectedClusters;
      }
    }

    #region Commands
    // Command enabled properties
    public bool AboutCommandEnabled { get { return true; } }
    public bool AddCommandEnabled { get { return ServiceHelpers.IsServiceRunning(); } }
    /// <summary>
    /// Enabled when the service runs and at least one row of either kind is selected. Clusters are
    /// checked first, so the license walk is skipped when any cluster is selected.
    /// </summary>
    public bool DeleteCommandEnabled
    {
      get
      {
        if (!ServiceHelpers.IsServiceRunning())
          return false;
        if (SelectedClusters.Any())
          return true;
        return (SelectedLicenses.Any());
      }
    }
    public bool EventsCommandEnabled { get { return (!Application.Instance.Platform.IsMac); } }
    public bool ExportCommandEnabled { get { return ServiceHelpers.IsServiceRunning(); } }
    public bool HelpCommandEnabled { get { return true; } }
    public bool HomeCommandEnabled { get { return true; } }
    public bool OptionsCommandEnabled { get { return ServiceHelpers.IsServiceRunning(); } }
    /// <summary>
    /// Counts raw selected rows, so exactly one row of any kind qualifies, and OnPropertiesCommand
    /// then works out what that row is.
    /// </summary>
    public bool PropertiesCommandEnabled { get { return ServiceHelpers.IsServiceRunning() && 1 == TreeGridView.SelectedItems.Count(); } }
    public bool RecoverCommandEnabled
    {
      get
      {
        // The row must resolve to exactly one license, and that license must not be in the
        // Available state. For example, one selected license whose state is anything other than
        // Available enables the command.
        if (ServiceHelpers.IsServiceRunning() && 1 == SelectedLicenses.Count())
        {
          ZooLicense license = SelectedLicenses.First();
          if (license != null && license.Status.StateType != LicenseStateType.Available)
            return true;
        }
        return false;
      }
    }
    public bool RefreshCommandEnabled { get { return ServiceHelpers.IsServiceRunning(); } }
    public bool StartCommandEnabled { get { return !ServiceHelpers.IsServiceRunning(); } }
    public bool StopCommandEnabled { get { return ServiceHelpers.IsServiceRunning(); } }
    public bool UpdateCommandEnabled
    {
      get
      {
        // IsUpdateAvailable opens a service channel, so every read of this flag, including the one
        // in UpdateCommandImage, makes a round trip to the service.
        return (!Application.Instance.Platform.IsMac && IsUpdateAvailable());
      }
    }
    public bool UsageCommandEnabled { get { return true; } }
    public bool QuitCommandEnabled { get { return true; } }

    /// <summary>
    /// Every icon getter loads its bitmap from the embedded resources on each read and passes it
    /// through GrayBitmap when the matching command is disabled. The icon therefore always follows
    /// the current value of its enabled flag.
    /// </summary>
    public Image AboutCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.About.png");
        if (!AboutCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image AddCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Add.png");
        if (!AddCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image DeleteCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Delete.png");
        if (!DeleteCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image EventsCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Events.png");
        if (!EventsCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image ExportCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Export.png");
        if (!ExportCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image HelpCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Help.png");
        if (!HelpCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image HomeCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Home.png");
        if (!HomeCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image OptionsCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Options.png");
        if (!OptionsCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image PropertiesCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Properties.png");
        if (!PropertiesCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image RecoverCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Recover.png");
        if (!RecoverCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image RefreshCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Refresh.png");
        if (!RefreshCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image StartCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Start.png");
        if (!StartCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image StopCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Stop.png");
        if (!StopCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image UsageCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Usage.png");
        if (!UsageCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image UpdateCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Update.png");
        if (!UpdateCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }
    public Image QuitCommandImage
    {
      get
      {
        Bitmap bitmap = Bitmap.FromResource("ZooAdmin.Resources.Quit.png");
        if (!QuitCommandEnabled)
          return GrayBitmap(bitmap);
        return bitmap;
      }
    }

    public void OnAboutCommand()
    {
      AboutForm aboutForm = new AboutForm();
      aboutForm.ShowModal(m_parent);
    }

    /// <summary>
    /// Pauses refresh around the modal dialog and reloads the list once the dialog closes. The
    /// using block disposes the pause object on every exit, including exceptions.
    /// </summary>
    public void OnAddCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }
      using (new PauseRefreshTimer())
      {
        AddForm addForm = new AddForm(LicenseTable);
        addForm.ShowModal(m_parent);
        OnRefreshCommand();
      }
    }

    /// <summary>
    /// Builds the deletion list from the selected license rows plus every license of every selected
    /// cluster, confirms with the user, and then deletes each license through one channel.
    /// </summary>
    public void OnDeleteCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }
      using (new PauseRefreshTimer())
      {
        List<ZooLicense> selectedLicenses = new List<ZooLicense>();
        selectedLicenses.AddRange(SelectedLicenses);
        foreach (var cluster in SelectedClusters)
        {
          selectedLicenses.AddRange(cluster.Licenses);
        }

        if (selectedLicenses.Count == 0)
          return;

        // First confirm that the user really wants to delete the license(s)
        string message = 1 == selectedLicenses.Count ? "Are you sure you want to delete the selected license?" : "Are you sure you want to delete the selected licenses?";
        if (MessageBoxHelpers.ShowOkCancelQuestion(m_parent, message) != DialogResult.Ok)
          return;

        // Now see if any multi-access ones were selected
        bool found = false;
        foreach (ZooLicense license in selectedLicenses)
        {
          if (license.Data.LicenseCount > 1)
            found = true;
        }

        // Needed because the same license can arrive twice: once from a childless cluster row in
        // SelectedLicenses and again from SelectedClusters. The cull keeps the first entry for
        // each header LicenseId, so the delete loop below sends one request per license id.
        int count = CullDuplicateLicenseHeaders(selectedLicenses);
        if (count == 0)
          return;

        if (found)
        {
          // Picks singular or plural wording from the count after culling, not from the number of
          // rows the user selected.
          message = 1 == selectedLicenses.Count ? "The selected license supports multiple instances.\nAre you sure you want to delete all instances of this license?" : "One or more of the selected licenses support multiple instances.\nAre you sure you want to delete all instances of these licenses?";
          if (MessageBoxHelpers.ShowOkCancelQuestion(m_parent, message) != DialogResult.Ok)
            return;
        }

        try
        {
          AdminChannel adminChannel = new AdminChannel();
          if (adminChannel.Create())
          {
            foreach (ZooLicense license in selectedLicenses)
            {
              // The return is cast to UInt32 and checked for a nonzero value. Nonzero removes the
              // header from the local table; zero is reported to the user as the license being in
              // use. The loop carries on with the remaining licenses either way.
              UInt32 result = (UInt32)adminChannel.DeleteLicense(license.Header);
              if (result > 0)
              {
                LicenseTable.DeleteLicenses(license.Header);
              }
              else
              {
                MessageBoxHelpers.ShowOkInformation(m_parent, $"The license '{license.Data.SerialNumber}' could not be deleted because it is in use.");
              }
            }
            adminChannel.Dispose();
            // Reloads from the service after the batch, so the grid reflects the service's view
            // and not only the local removals.
            OnRefreshCommand();
          }
        }
        catch (Exception exception)
        {
          MessageBoxHelpers.ShowOkError(m_parent, exception.Message);
        }
      }
    }

    /// <summary>
    /// Does nothing on macOS, matching EventsCommandEnabled. Elsewhere it expands %SystemRoot% and
    /// launches the event viewer console file with the /s argument.
    /// </summary>
    public void OnEventsCommand()
    {
      if (Application.Instance.Platform.IsMac)
        return;

      string eventsFilePath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\system32\eventvwr.msc");
      if (!string.IsNullOrEmpty(eventsFilePath))
      {
        ProcessStartInfo startInfo = new ProcessStartInfo(eventsFilePath);
        startInfo.Arguments = "/s";
        Process.Start(startInfo);
      }
    }

    /// <summary>
    /// Writes one line per license as "title, build type, serial". Entries whose header
    /// LicenseInstance is not 0 are skipped, so a license with several instances appears once, and
    /// null entries are skipped too.
    /// </summary>
    public void OnExportCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }
      using (new PauseRefreshTimer())
      {
        if (LicenseTable.Count == 0)
        {
          MessageBoxHelpers.ShowOkInformation(m_parent, "No license information to export.");
          return;
        }
        SaveFileDialog saveFileDialog = new SaveFileDialog
        {
          Title = "Export",
          Filters = {new FileFilter("Text Documents", ".txt")}
        };
        // The dialog gets no owner window. Cancelling it ends the export without writing anything.
        if (DialogResult.Ok != saveFileDialog.ShowDialog(null))
          return;

        try
        {
          // StreamWriter created from a path overwrites any existing file. Open and write errors
          // are shown in the catch below.
          using (StreamWriter file = new StreamWriter(saveFileDialog.FileName))
          {
            foreach (var cluster in LicenseTable)
            {
              foreach (var license in cluster.Licenses)
              {
                if (license == null || license.Header.LicenseInstance != 0)
                  continue;
                string line = $"{license.Data.LicenseTitle}, {license.Header.BuildTypeString}, {license.Data.SerialNumber}";
                file.WriteLine(line);
              }
            }
          }
        }
        catch (Exception exception)
        {
          MessageBoxHelpers.ShowOkError(m_parent, exception.Message);
        }
      }
    }

    public void OnHelpCommand()
    {
      Process.Start("http://help.vendor.example/en/zoo/6/help/");
    }

    public void OnHomeCommand()
    {
      Process.Start("http://www.product.example/zoo");
    }

    /// <summary>
    /// Reads the configuration and then writes it back through two separate channels. The same
    /// object handed to OptionsForm is the one sent to SetServiceConfig, so the form's edits must
    /// be made on that instance. Cancelling the form sends nothing.
    /// </summary>
    public void OnOptionsCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }

      // First retrieve the information from the service.
      ZooServiceConfig serviceConfiguration = null;
      try
      {
        AdminChannel adminChannel = new AdminChannel();
        if (adminChannel.Create())
        {
          serviceConfiguration = adminChannel.GetServiceConfig();
          // When Create fails or a call throws, the channel has already disposed itself.
          adminChannel.Dispose();
        }
      }
      catch (Exception exception)
      {
        MessageBoxHelpers.ShowOkError(m_parent, exception.Message);
        return;
      }

      // Also reached when Create returns false, because the configuration is then never assigned.
      if (serviceConfiguration == null)
      {
        MessageBoxHelpers.ShowOkError(m_parent, "Unable to retrieve service configuration");
        return;
      }

      OptionsForm optionsForm = new OptionsForm(serviceConfiguration);
      if (optionsForm.ShowModal(m_parent) != DialogResult.Ok)
        return;

      // Now make the call to write the information back to the service.
      try
      {
        AdminChannel adminChannel = new AdminChannel();
        if (adminChannel.Create())
        {
          adminChannel.SetServiceConfig(serviceConfiguration);
          adminChannel.Dispose();
        }
      }
      catch (Exception exception)
      {
        MessageBoxHelpers.ShowOkError(m_parent, exception.Message);
      }
    }

    /// <summary>
    /// A single resolved license takes priority and is wrapped in a new cluster. For a childless
    /// cluster row, which appears both as one license and as one cluster, the license branch wins.
    /// A single cluster with children is shown as it is.
    /// </summary>
    public void OnPropertiesCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }
      using (new PauseRefreshTimer())
      {
        ZooLicenseCluster cluster = null;
        if (1 == SelectedLicenses.Count())
        {
          cluster = new ZooLicenseCluster(SelectedLicenses.First());
        }
        else if (1 == SelectedClusters.Count())
        {
          cluster = SelectedClusters.First();
        }
        if (cluster != null)
        {
          PropertiesForm propertiesForm = new PropertiesForm(cluster);
          propertiesForm.ShowModal(m_parent);
        }
      }
    }

    /// <summary>
    /// Checks again the same conditions that RecoverCommandEnabled uses, because the selection or
    /// the license state can change between enabling the command and running it.
    /// </summary>
    public void OnRecoverCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }
      using (new PauseRefreshTimer())
      {
        if (1 != SelectedLicenses.Count())
        {
          return;
        }

        ZooLicense license = SelectedLicenses.First();
        if (license == null || license.Status.StateType == LicenseStateType.Available)
        {
          // shouldn't happen, but if it does, just ignore for now
          return;
        }

        // Confirm the decision to remove the selected license from service control.
        if (MessageBoxHelpers.ShowOkCancelQuestion(m_parent, "Recovering licenses that are in use can lead to potential\nlicense conflicts if the using workstations are still running.\n\nAre you sure you want to recover the selected license?") != DialogResult.Ok)
          return;

        try
        {
          AdminChannel adminChannel = new AdminChannel();
          if (adminChannel.Create())
          {
            bool result = adminChannel.RecoverLicense(license.Header);
            adminChannel.Dispose();

            if (result)
            {
              // On success the table is given a status object that carries only the license
              // header; its other members are left at their defaults.
              ZooAdminStatus status = new ZooAdminStatus {LicenseHeader = license.Header};
              LicenseTable.UpdateLicense(status);
            }
          }
        }
        catch (Exception exception)
        {
          MessageBoxHelpers.ShowOkError(m_parent, exception.Message);
        }
      }
    }

    /// <summary>
    /// Also run by the timer. It fetches all clusters first and disposes the channel, then clears
    /// and refills the table, then rebinds and reloads the grid. Any exception is discarded without
    /// a message, which can leave the table partly refilled if one occurs after DeleteAllLicenses.
    /// </summary>
    public void OnRefreshCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }
      using (new PauseRefreshTimer())
      {
        try
        {
          AdminChannel adminChannel = new AdminChannel();
          if (adminChannel.Create())
          {
            var licenseClusters = adminChannel.GetLicenseClusters();
            adminChannel.Dispose();

            LicenseTable.DeleteAllLicenses();
            foreach (var cluster in licenseClusters)
            {
              LicenseTable.AddLicense(cluster);
            }
            TreeGridView.DataStore = LicenseTable.TreeGridItems;
            TreeGridView.ReloadData();
          }
          else
          {
            MessageBox.Show("Unable to connect to Zoo service.", "Service Not Found", MessageBoxType.Error);
          }
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Has no running check, since it is what turns the service on. On failure StartService fills
    /// the message by reference, and that message is shown. On success the flags are re-announced
    /// first and the list is then loaded.
    /// </summary>
    public void OnStartCommand()
    {
      using (new PauseRefreshTimer())
      {
        string message = null;
        if (!ServiceHelpers.StartService(ref message))
        {
          MessageBoxHelpers.ShowOkError(m_parent, message);
          return;
        }
        ServiceStateChanged();
        OnRefreshCommand();
      }
    }

    public void OnStopCommand()
    {
      // While ServiceHelpers.CoreDebug is set, stopping is refused before the service is touched.
      if (ServiceHelpers.CoreDebug)
      {
        MessageBox.Show(null, "Stopping the service is disabled in /coredebug", "CoreDebug", MessageBoxButtons.OK, MessageBoxType.Information);
        return;
      }
      using (new PauseRefreshTimer())
      {
        string message = null;
        if (!ServiceHelpers.StopService(ref message))
        {
          MessageBoxHelpers.ShowOkError(m_parent, message);
          return;
        }
        // Clears the local licenses once the stop succeeds, because the service can no longer be
        // queried for them.
        LicenseTable.DeleteAllLicenses();
        ServiceStateChanged();
      }
    }

    /// <summary>
    /// Asks the service for its current update status, not the value cached by
    /// UpdateCommandEnabled. It prompts only when an update is reported, and the outer catch drops
    /// errors from the channel without a message.
    /// </summary>
    public void OnUpdateCommand()
    {
      if (!ServiceHelpers.IsServiceRunning())
      {
        ServiceStateChanged();
        return;
      }

      try
      {
        AdminChannel adminChannel = new AdminChannel();
        if (adminChannel.Create())
        {
          ProductUpdateStatus updateStatus = adminChannel.GetUpdateStatus();
          adminChannel.Dispose();

          if (updateStatus != null && updateStatus.IsUpdateAvailable)
          {
            string message = $"{ZooServiceSettings.AppName} {updateStatus.AvailableVersion} has been downloaded and is ready to install.";
            message += "\n\nDo you want to install now?";
            if (MessageBoxHelpers.ShowYesNoInformation(m_parent, message) == DialogResult.Yes)
            {
              // "/qb" is passed to the installer, and the console then quits, which also disposes
              // the refresh timer. An installer that fails to start is reported and the console
              // stays open.
              try
              {
                Process.Start(updateStatus.InstallerPath, "/qb");
              }
              catch (Exception exception)
              {
                MessageBoxHelpers.ShowOkError(m_parent, exception.Message);
                return;
              }
              OnQuitCommand();
            }
          }
        }
      }
      catch
      {
        // ignored
      }
    }

    /// <summary>
    /// Does nothing when no usage folder is configured. Otherwise it creates the folder if needed
    /// and opens it through the shell. The second Exists check makes sure creation succeeded before
    /// anything is launched, and errors are discarded.
    /// </summary>
    public void OnUsageCommand()
    {
      string usagePath = ZooServiceSettings.UsageFolder;
      if (string.IsNullOrEmpty(usagePath))
        return;

      try
      {
        if (!Directory.Exists(usagePath))
          Directory.CreateDirectory(usagePath);

        if (Directory.Exists(usagePath))
        {
          ProcessStartInfo startInfo = new ProcessStartInfo(usagePath);
          Process.Start(startInfo);
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Disposes the static timer before quitting, so no refresh tick can run while the application
    /// shuts down.
    /// </summary>
    public void OnQuitCommand()
    {
      RefreshTimer.Dispose();
      Application.Instance.Quit();
    }

    /// <summary>
    /// Re-announces every command whose enabled state reads IsServiceRunning, together with its
    /// icon, so each binding re-reads both after the service starts, stops or is found not running.
    /// </summary>
    private void ServiceStateChanged()
    {
      RaisePropertyChanged(() => AddCommandEnabled);
      RaisePropertyChanged(() => AddCommandImage);

      RaisePropertyChanged(() => DeleteCommandEnabled);
      RaisePropertyChanged(() => DeleteCommandImage);

      RaisePropertyChanged(() => ExportCommandEnabled);
      RaisePropertyChanged(() => ExportCommandImage);

      RaisePropertyChanged(() => OptionsCommandEnabled);
      RaisePropertyChanged(() => OptionsCommandImage);

      RaisePropertyChanged(() => PropertiesCommandEnabled);
      RaisePropertyChanged(() => PropertiesCommandImage);

      RaisePropertyChanged(() => RecoverCommandEnabled);
      RaisePropertyChanged(() => RecoverCommandImage);

      RaisePropertyChanged(() => RefreshCommandEnabled);
      RaisePropertyChanged(() => RefreshCommandImage);

      RaisePropertyChanged(() => StartCommandEnabled);
      RaisePropertyChanged(() => StartCommandImage);

      RaisePropertyChanged(() => StopCommandEnabled);
      RaisePropertyChanged(() => StopCommandImage);
    }
    #endregion

    private void OnRefreshTimerElapsed(object sender, EventArgs e)
    {
      OnRefreshCommand();
    }

    /// <summary>
    /// Removes, in place, every license whose header LicenseId equals that of an earlier entry, and
    /// returns the new count (0 for null or empty). For ids [A, B, A], i=0 keeps A and flags index
    /// 2, i=1 keeps B, and i=2 is skipped, which leaves [A, B] and returns 2.
    /// </summary>
    private static int CullDuplicateLicenseHeaders(ICollection<ZooLicense> licenses)
    {
      if (licenses == null)
        return 0;
      int count = licenses.Count;
      if (count == 0)
        return count;

      // The snapshot is required because the input collection is cleared and refilled while its
      // original order is still being walked.
      List<ZooLicense> copyLicenses = new List<ZooLicense>(licenses);
      licenses.Clear();
      List<bool> flags = new List<bool>(count);
      for (int i = 0; i < count; i++)
      {
        flags.Add(false);
      }

      for (int i = 0; i < count; i++)
      {
        if (!flags[i])
        {
          licenses.Add(copyLicenses[i]);
        }
        for (int j = i + 1; j < count; j++)
        {
          if (flags[j])
            continue;
          if (copyLicenses[j].Header.LicenseId.Equals(copyLicenses[i].Header.LicenseId))
            flags[j] = true;
        }
      }
      return licenses.Count;
    }

    /// <summary>
    /// Returns false when the service is not running, when Create fails, when no status comes back,
    /// or when any call throws.
    /// </summary>
    private bool IsUpdateAvailable()
    {
      bool updateAvailable = false;
      if (ServiceHelpers.IsServiceRunning())
      {
        try
        {
          AdminChannel adminChannel = new AdminChannel();
          if (adminChannel.Create())
          {
            ProductUpdateStatus updateStatus = adminChannel.GetUpdateStatus();
            if (updateStatus != null && updateStatus.IsUpdateAvailable)
              updateAvailable = true;
            adminChannel.Dispose();
          }
        }
        catch (Exception)
        {
          // ignored
        }
      }
      return updateAvailable;
    }

    /// <summary>
    /// Changes the bitmap in place and returns the same object. Eto colours use a 0-1 alpha, so a
    /// fully opaque pixel (A = 1.0) becomes 0.3, while fully transparent pixels (A = 0) are left
    /// alone so the icon's outline keeps its shape.
    /// </summary>
    private static Bitmap GrayBitmap(Bitmap bitmap)
    {
      if (null == bitmap)
        throw new ArgumentNullException();
      for (int i = 0; i < bitmap.Width; i++)
      {
        for (int j = 0; j < bitmap.Height; j++)
        {
          Color color = bitmap.GetPixel(i, j);
          if (color.A > 0)
          {
            color.A = 0.3f;
            bitmap.SetPixel(i, j, color);
          }
        }
      }
      return bitmap;
    }
  }
}
