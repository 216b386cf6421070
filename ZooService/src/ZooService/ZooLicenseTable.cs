/*
 * Keeps the server's in-memory set of license clusters and handles loan, check-out, update, add
 * and delete requests against it. Each cluster is written to, or deleted from, its own file in the
 * license folder as a unit. One shared instance is created on first use. Initialize moves cluster
 * files in from older folders, loads them and starts the recovery timer; Uninitialize stops the
 * timer and writes every cluster back. Request methods take m_locker, use the private Find helpers
 * to pick the matching clusters, change license state, write the changed cluster and fill an
 * optional usage record, while a timer tick periodically recovers stale loans, expired check-outs
 * and expired licenses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ZooCommon;
using System.Timers;
using System.Diagnostics;

namespace ZooService
{
  public class ZooLicenseTable
  {
    /// <summary>
    /// Lock object taken by the public methods that read or change m_clusters. The private Find
    /// helpers take no lock of their own and are mostly called from inside it.
    /// </summary>
    private object m_locker = null;
    /// <summary>
    /// One entry per loaded or added cluster. A cluster holds one or more licenses and is saved and
    /// deleted as one file.
    /// </summary>
    private List<ZooLicenseCluster> m_clusters = null;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread every RecoverInterval
    /// milliseconds, so its handler runs alongside service calls and has to go through m_locker.
    /// </summary>
    private Timer m_recovery_timer = null;

    /// <summary>
    /// Private, so the only instance comes from TheLicenseTable. The timer starts as soon as the
    /// instance exists, before Initialize has loaded anything; a pass over an empty table does
    /// nothing.
    /// </summary>
    private ZooLicenseTable()
    {
      m_locker = new object();
      m_clusters = new List<ZooLicenseCluster>();
      m_recovery_timer = new Timer();
      m_recovery_timer.Interval = ZooServiceSettings.RecoverInterval;
      m_recovery_timer.Elapsed += OnRecoveryTimerElapsed;
      m_recovery_timer.Start();
    }

    /// <summary>
    /// Stops the recovery timer when the instance is finalized. Uninitialize stops it explicitly.
    /// </summary>
    ~ZooLicenseTable()
    {
      m_recovery_timer.Stop();
    }

    private static ZooLicenseTable m_license_table = null;
    /// <summary>
    /// Creates the table on first access and returns that same instance on later accesses.
    /// </summary>
    public static ZooLicenseTable TheLicenseTable
    {
      get
      {
        if (m_license_table == null)
        {
          m_license_table = new ZooLicenseTable();
        }
        return m_license_table;
      }
    }

    /// <summary>
    /// Loads from disk first. Start only keeps the timer enabled, because the constructor has
    /// already started it.
    /// </summary>
    public void Initialize()
    {
      LoadAllLicenses();
      m_recovery_timer.Start();
    }

    /// <summary>
    /// Stops the timer before unloading so no new recovery pass starts on a table that is being
    /// emptied.
    /// </summary>
    public void Uninitialize()
    {
      m_recovery_timer.Stop();
      UnloadAllLicenses();
    }


    /// <summary>
    /// Repairs serial numbers whose number of loaded instances differs from the LicenseCount stored
    /// in their data. The first pass counts instances per serial and notes clusters that mix
    /// serials. The second pass collects mismatched licenses and removes each one except a
    /// cluster's first. The third pass recreates every instance from 0 to LicenseCount-1 that
    /// FindLicense cannot find. Example: serial S has LicenseCount 3, and instances 0 and 1 are
    /// each alone in their cluster. The count 2 is not 3, so both are collected and nothing is
    /// removed, and only instance 2 is created and added.
    /// </summary>
    private void CleanupMismatchedClusters()
    {
      // HACK HACK HACK changed file format upgrade
      Dictionary<string, int> licenseCounts = new Dictionary<string, int>();
      // Holds the LicenseCount of the last license seen for each serial. It is compared against
      // the instance count gathered in licenseCounts.
      Dictionary<string, int> maxLicenseCounts = new Dictionary<string, int>();
      // Maps each serial found in a mixed cluster to the set of all serials of that cluster.
      // AddLicense uses the set to put a recreated instance back beside its partners.
      Dictionary<string, HashSet<string>> splitLicenseClusters = new Dictionary<string, HashSet<string>>();

      // Find license files that don't match the correct count
      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        // Distinct serials in this one cluster; more than one means the cluster mixes serials.
        HashSet<string> clusterLicenses = new HashSet<string>();
        foreach (ZooLicense lic in cluster.Licenses)
        {
          if (false == licenseCounts.ContainsKey(lic.Data.SerialNumber))
          {
            licenseCounts[lic.Data.SerialNumber] = 0;
          }
          clusterLicenses.Add(lic.Data.SerialNumber);

          licenseCounts[lic.Data.SerialNumber] += 1;
          maxLicenseCounts[lic.Data.SerialNumber] = lic.Data.LicenseCount;
        }
        if (clusterLicenses.Count > 1)
        {
          // there was a split cluster due to old earlier clustering code
          // allow the cleanup of that split
          foreach (string serial in clusterLicenses)
          {
            // Every serial of the cluster points at the same set object. A serial that appears in
            // two mixed clusters keeps the set of the later one.
            splitLicenseClusters[serial] = clusterLicenses;
          }
        }
      }

      // Delete all matching license files
      List<ZooLicense> licensesWithWrongCount = new List<ZooLicense>();
      for (int i = m_clusters.Count - 1; i >= 0; i--)
      {
        ZooLicenseCluster cluster = m_clusters[i];

        // Walks backwards so that removing entry j does not shift entries still to be visited.
        for (int j = cluster.Licenses.Count - 1; j >= 0; j--)
        {
          ZooLicense lic = cluster.Licenses[j];
          // The first pass added a key to both dictionaries for every loaded license, so this
          // lookup always finds both serials.
          if (licenseCounts[lic.Data.SerialNumber] != maxLicenseCounts[lic.Data.SerialNumber])
          {
            licensesWithWrongCount.Add(lic);
            // The license at index 0 stays, so a cluster keeps at least one license. It is still
            // collected, but the restore pass finds it again through FindLicense and does not
            // duplicate it.
            if (0 < j)
            {
              cluster.Remove(lic);
            }
          }
        }
      }

      // Regenerate restored license files
      Dictionary<string, int> restoredLicenses = new Dictionary<string, int>();
      // restoredLicenses makes each serial regenerate once, even when several of its instances
      // were collected.
      foreach (ZooLicense restoreLic in licensesWithWrongCount)
      {
        if (false == restoredLicenses.ContainsKey(restoreLic.Data.SerialNumber))
        {
          for (int i = 0; i < restoreLic.Data.LicenseCount; i++)
          {
            List<string> clusterIds = null;
            // Only serials that came from mixed clusters pass a serial list, so AddLicense can
            // rejoin one of those clusters. Other serials get a new cluster of their own.
            if (splitLicenseClusters.ContainsKey(restoreLic.Data.SerialNumber))
            {
              clusterIds = splitLicenseClusters[restoreLic.Data.SerialNumber].ToList();
            }
            // FindLicense matches on Data and LicenseInstance, so an instance that still exists is
            // skipped and only missing instances are added.
            ZooLicense newLic = restoreLic.CreateNewInstance(i);
            if (FindLicense(newLic) == null)
            {
              // AddLicense throws FaultException when the license already exists or its file
              // cannot be written. The FindLicense check above avoids the first case.
              AddLicense(newLic, clusterIds);
            }
          }
          restoredLicenses[restoreLic.Data.SerialNumber] = 1;
        }
      }
    }

    /// <summary>
    /// Returns how many cluster files LoadCluster accepted. When there are none, it returns how
    /// many single-license files were imported from the V5 folder instead. The steps run in a fixed
    /// order: create folders, move older cluster files in, load clusters, run the cleanup, and only
    /// then fall back to the V5 license files.
    /// </summary>
    public int LoadAllLicenses()
    {
      // Create the license folder if need be
      if (!Directory.Exists(ZooServiceSettings.LicenseFolder))
        Directory.CreateDirectory(ZooServiceSettings.LicenseFolder);

      // Create the usage folder if need be
      if (!Directory.Exists(ZooServiceSettings.UsageFolder))
        Directory.CreateDirectory(ZooServiceSettings.UsageFolder);

      // HACK HACK HACK changed folder design upgrade

      // move the license clusters to new folder
      if (Directory.Exists(ZooServiceSettings.V5LicenseFolder) && Directory.Exists(ZooServiceSettings.LicenseFolder))
      {
        // Cluster files from older folders are moved, not copied, so they are imported only once.
        // A file whose name already exists in the license folder stays where it is.
        var clusterfiles = Directory.GetFiles(ZooServiceSettings.V5LicenseFolder, ("*." + ZooServiceSettings.ClusterExtension));
        foreach (var filename in clusterfiles)
        {
          if (!string.IsNullOrWhiteSpace(filename))
          {
            string destination = Path.Combine(ZooServiceSettings.LicenseFolder, Path.GetFileName(filename));
            if (!File.Exists(destination))
              File.Move(filename, destination);
          }
        }
      }

      // move the license clusters to new folder
      if (Directory.Exists(ZooServiceSettings.PreviousVersionLicenseFolder) && Directory.Exists(ZooServiceSettings.LicenseFolder))
      {
        // Runs after the V5 move. If both older folders hold a cluster file with the same name,
        // the V5 copy is moved and the other one stays where it is.
        var clusterfiles = Directory.GetFiles(ZooServiceSettings.PreviousVersionLicenseFolder, ("*." + ZooServiceSettings.ClusterExtension));
        foreach (var filename in clusterfiles)
        {
          if (!string.IsNullOrWhiteSpace(filename))
          {
            string destination = Path.Combine(ZooServiceSettings.LicenseFolder, Path.GetFileName(filename));
            if (!File.Exists(destination))
              File.Move(filename, destination);
          }
        }
      }

      // Accumulate the number of licenses loaded
      int numLicensesLoaded = 0;

      // Parse all the license cluster files
      string folder = ZooServiceSettings.LicenseFolder;
      string filter = "*." + ZooServiceSettings.ClusterExtension;
      string[] filepaths = Directory.GetFiles(folder, filter);
      foreach (string filename in filepaths)
      {
        // LoadCluster also returns true for a cluster that became empty once expired licenses were
        // removed, and for a cluster already loaded. The count is therefore of accepted files, not
        // of licenses.
        if (LoadCluster(filename))
          numLicensesLoaded++;
      }

      // HACK HACK HACK changed file format upgrade
      CleanupMismatchedClusters();

      // Once any cluster file has loaded, the legacy single-license files are not looked at.
      if (0 < numLicensesLoaded)
      {
        return numLicensesLoaded;
      }

      // The count is still 0 here, so returning it reports that nothing loaded.
      if (false == Directory.Exists(ZooServiceSettings.V5LicenseFolder))
      {
        return numLicensesLoaded;
      }

      // Parse all the V5 license files
      folder = ZooServiceSettings.V5LicenseFolder;
      if (Directory.Exists(folder))
      {
        // Legacy files use LicenseExtension and hold one license each. LoadLicense wraps each one
        // in a new cluster and writes that cluster's file. The cleanup above has already run, so
        // these imports are not checked against LicenseCount.
        filter = "*." + ZooServiceSettings.LicenseExtension;
        filepaths = Directory.GetFiles(folder, filter);
        foreach (string filename in filepaths)
        {
          if (LoadLicense(filename))
            numLicensesLoaded++;
        }
      }
      return numLicensesLoaded;
    }

    /// <summary>
    /// Saves each cluster's current state to its file and then empties the table, so a later
    /// LoadAllLicenses starts from what was saved.
    /// </summary>
    public void UnloadAllLicenses()
    {
      lock (m_locker)
      {
        foreach (ZooLicenseCluster entry in m_clusters)
        {
          entry.Write();
        }
        m_clusters.Clear();
      }
    }

    /// <summary>
    /// Imports one legacy license file. A file that fails to read, whose name differs from the
    /// header's server file name, or whose license has expired is deleted from disk, and false is
    /// returned. An accepted license is marked as owned by this host and placed in a new
    /// single-license cluster, whose file is written. If the header is already loaded, nothing is
    /// added, but true is still returned.
    /// </summary>
    public bool LoadLicense(string filename)
    {
      if ((null == filename) || (0 == filename.Length))
        return false;

      if (!File.Exists(filename))
        return false;

      ZooLicense license = new ZooLicense();
      bool rc = license.Read(filename);
      if (rc == false)
      {
        ZooLicense.Delete(filename);
        return false;
      }

      // V5 legacy files by serial number
      // new files have by product guid
      string basename = Path.GetFileNameWithoutExtension(filename);
      // The comparison ignores case, so a file renamed away from its header's name is deleted
      // rather than loaded.
      string headerName = license.Header.ServerFileName();
      if (false == string.Equals(basename, headerName, StringComparison.OrdinalIgnoreCase))
      {
        ZooLicense.Delete(filename);
        return false;
      }

      if (license.Data.IsLicenseExpired())
      {
        ZooLicense.Delete(filename);
        return false;
      }

      lock (m_locker)
      {
        ZooLicense existingLicense = FindLicense(license.Header);
        if (null == existingLicense)
        {
          license.Owner = ZooServiceSettings.HostName;

          ZooLicenseCluster newCluster = new ZooLicenseCluster(license);
          newCluster.Write();

          m_clusters.Add(newCluster);
        }
      }
      return true;
    }

    /// <summary>
    /// Loads one cluster file. A file that cannot be read, or whose path differs from the path the
    /// cluster itself builds, is deleted. Expired licenses are removed; if any were removed, the
    /// file is rewritten, or deleted when nothing is left. The cluster then joins the table unless
    /// a cluster with the same ClusterId is already there. Every file that reads and matches its
    /// name returns true.
    /// </summary>
    public bool LoadCluster(string filename)
    {
      if ((null == filename) || (filename.Length == 0) || (false == File.Exists(filename)))
      {
        return false;
      }

      ZooLicenseCluster cluster = ExtensionMethods.ReadLicenseCluster(filename);
      if (null == cluster)
      {
        File.Delete(filename);
        return false;
      }

      string clusterFilename = cluster.ClusterFilename();
      // The comparison is exact and case-sensitive on the full path. The path passed in must be
      // spelled the way ClusterFilename builds it, or the file is deleted.
      if (clusterFilename != filename)
      {
        File.Delete(filename);
        return false;
      }

      // delete any expired licenses in this cluster
      bool wroteClusterFile = false;
      // Walks backwards so that Remove does not shift entries still to be visited.
      for (int i = cluster.Licenses.Count - 1; i >= 0; i--)
      {
        ZooLicense lic = cluster.Licenses[i];
        if (lic.Data.IsLicenseExpired())
        {
          cluster.Remove(lic);
          // Marks that the in-memory cluster no longer matches its file.
          wroteClusterFile = true;
        }
      }

      // check if we need to write the cluster to disk
      if (wroteClusterFile)
      {
        // Removing the last expired license deletes the cluster file. The empty cluster is not
        // added to the table.
        if (0 == cluster.Licenses.Count())
        {
          cluster.Delete();
          return true;
        }
        else
        {
          // Rewrites the file so it no longer holds the removed expired licenses.
          cluster.Write();
        }
      }

      // check if the cluster already matches a loaded cluster
      // then add it to the table of loaded clusters
      lock (m_locker)
      {
        // ClusterId decides duplicates. The cluster loaded first stays in the table and the new
        // object is dropped.
        foreach (ZooLicenseCluster entry in m_clusters)
        {
          if (cluster.ClusterId == entry.ClusterId)
          {
            // already loaded licenses for this cluster
            return true;
          }
        }
        m_clusters.Add(cluster);
      }
      return true;
    }

    /// <summary>
    /// Adds a license that is not loaded yet. When clusterSerialNumbers is given, the license joins
    /// the first existing cluster holding a license whose serial is in the list, differs from the
    /// new serial and has the same LicenseInstance. Otherwise it gets a new cluster. Example: new
    /// license B instance 2 with list {A, B} joins a cluster holding A instance 2, and entries for
    /// B are skipped. Returns null for a null or invalid license, and throws FaultException for a
    /// duplicate or a failed write.
    /// </summary>
    public ZooLicenseCluster AddLicense(ZooLicense license, List<string> clusterSerialNumbers)
    {
      if (null == license)
      {
        return null;
      }

      if (false == license.IsValid())
      {
        return null;
      }

      lock (m_locker)
      {
        ZooLicense existingLicense = FindLicense(license);
        if (null != existingLicense)
        {
          // Duplicate here means equal Data and the same LicenseInstance, as
          // FindLicense(ZooLicense) compares.
          throw new FaultException("License already exists.");
        }

        // check for specified serial numbers in exisiting clusters
        if (null != clusterSerialNumbers)
        {
          foreach (string oldClusterSerialNumber in clusterSerialNumbers)
          {
            foreach (ZooLicenseCluster existingCluster in m_clusters)
            {
              foreach (ZooLicense existingClusterLicense in existingCluster.Licenses)
              {
                if (existingClusterLicense.Data.SerialNumber == oldClusterSerialNumber)
                {
                  // found a match - association only if license instance also == guid match
                  if (existingClusterLicense.Data.SerialNumber != license.Data.SerialNumber)
                  {
                    if (existingClusterLicense.Header.LicenseInstance == license.Header.LicenseInstance)
                    {
                      existingCluster.Add(license);
                      if (false == existingCluster.Write())
                      {
                        // Takes the license back out so the table matches the file that failed to
                        // be written, then reports the failure.
                        existingCluster.Remove(license);
                        throw new FaultException("Unable to write license cluster file.");
                      }
                      return existingCluster;
                    }
                  }
                }
              }
            }
          }
        }

        // The new cluster is added to the table only after its file is written.
        ZooLicenseCluster newCluster = new ZooLicenseCluster(license);

        if (false == newCluster.Write())
        {
          throw new FaultException("Unable to write license cluster file.");
        }
        m_clusters.Add(newCluster);
        return newCluster;
      }
    }

    /// <summary>
    /// Ignores a null or invalid cluster. Contains uses the cluster's Equals, which is reference
    /// equality unless ZooLicenseCluster overrides it. The file is written before the cluster joins
    /// the table.
    /// </summary>
    public void AddCluster(ZooLicenseCluster cluster)
    {
      if (null == cluster)
      {
        return;
      }

      if (false == cluster.IsValid())
      {
        return;
      }

      lock (m_locker)
      {
        if (false == m_clusters.Contains(cluster))
        {
          if (false == cluster.Write())
          {
            throw new FaultException("Unable to write license cluster file.");
          }
          m_clusters.Add(cluster);
        }
      }
    }

    /// <summary>
    /// Returns 1 after removing the license from parentCluster and rewriting the cluster, or 0 when
    /// an argument is rejected. If the cluster has no licenses left, it leaves the table and its
    /// file is deleted. A LicenseDelete event is logged with empty host and user names.
    /// </summary>
    public int DeleteLicense(ZooLicense license, ZooLicenseCluster parentCluster)
    {
      if (null == license)
        return 0;

      if (false == license.IsValid())
        return 0;

      if (null == parentCluster)
        return 0;

      if (false == license.IsValid())
        return 0;

      lock (m_locker)
      {
        // delete the license file
        parentCluster.Remove(license);
        // Written before the emptiness check. An emptied cluster is then deleted right after this
        // write.
        parentCluster.Write();

        if (0 == parentCluster.Licenses.Count)
        {
          m_clusters.Remove(parentCluster);
          parentCluster.Delete();
        }

        ZooUsageItem usage = new ZooUsageItem();
        usage.EventType = UsageEventType.LicenseDelete;
        usage.HostName = "";
        usage.UserName = "";
        usage.LicenseId = license.Header.ToString();
        usage.LicenseTitle = license.Data.LicenseTitle;
        usage.BuildType = license.Header.BuildTypeString;
        ZooService.WriteEventLogTransaction(usage);
        return 1;
      }
    }

    /// <summary>
    /// Loans the user exactly ProcessorCount licenses of the product and returns a new ZooLicense
    /// built from the first one loaned; otherwise it returns null. The search order is clusters
    /// already loaned to the user, then clusters checked out to the user, then available clusters.
    /// Example: ProcessorCount 2, nothing held yet, and three available matching clusters. The
    /// first two are loaned, the count reaches 2, and a license comes back. With only one available
    /// cluster the search returns nothing, and a NotAvailable usage is filled in.
    /// </summary>
    public ZooLicense LoanOutLicenses(ZooLicenseUser user, Guid productId, LicenseBuildType productBuildType, ref ZooUsageItem usage)
    {
      if (null == user)
        return null;

      if (false == user.IsValid())
        return null;

      lock (m_locker)
      {
        // Retrieve licenses already loaned out to this user/process
        var loaned_out_licenses = FindLoanedOutLicenses(user, productId, productBuildType);
        // The user was validated above, so the productId overload of FindCheckedOutLicenses
        // returns an array here, never null.
        if (0 == loaned_out_licenses.Length)
        {
          // if there's no licenses loaned out, then check if there are licenses that can be loaned out
          // for this specified product
          loaned_out_licenses = FindCheckedOutLicenses(user, productId, productBuildType);
        }

        // FindAvailableLicenses returns either exactly ProcessorCount clusters or none.
        if (0 == loaned_out_licenses.Length)
        {
          loaned_out_licenses = FindAvailableLicenses(productId, productBuildType, user.ProcessorCount);
        }

        // Make sure every loan-out succeeds
        // otherwise there will be licenses in an invalid state
        if (loaned_out_licenses.Length == 0)
        {
          // usage is optional. When it is given, it records NotAvailable. Its title starts as the
          // product id text and is replaced by the title of a license found for this product and
          // build type.
          if (usage != null)
          {
            usage.EventType = UsageEventType.NotAvailable;
            usage.HostName = user.HostName;
            usage.UserName = user.UserName;
            usage.LicenseId = "";
            usage.LicenseTitle = productId.ToString();
            usage.BuildType = productBuildType.ToString();
            if (usage.TrackUsage)
            {
              int total_licenses = 0, used_licenses = 0;
              GetProductUsage(productId, ref total_licenses, ref used_licenses);
              usage.TotalLicenses = total_licenses;
              usage.UsedLicenses = used_licenses;
            }

            // This lookup matches the build type exactly. With Unspecified it finds a cluster only
            // if a license carries that build type; otherwise the title stays the product id.
            ZooLicenseCluster cluster = FindLicense(productId, productBuildType);
            if (null != cluster)
            {
              foreach (ZooLicense lic in cluster.Licenses)
              {
                Guid licProdId = lic.Header.ProductId;
                if (licProdId.Equals(productId))
                {
                  usage.LicenseTitle = lic.Data.LicenseTitle;
                }
              }
            }
          }
          return null;
        }

        ZooLicense new_lic = null;

        int num_licenses_loaned_out = 0;
        foreach (ZooLicenseCluster cluster in loaned_out_licenses)
        {
          ZooLicense lic = null;

          // lic ends as the last license in the cluster with this product id. The build type is
          // not checked here but is passed to LoanOut.
          foreach (ZooLicense entry in cluster.Licenses)
          {
            Guid licProdId = entry.Header.ProductId;
            if (licProdId.Equals(productId))
            {
              lic = entry;
            }
          }

          if ((null != lic) && lic.LoanOut(user, productId, productBuildType))
          {
            // Each successful loan is written to disk right away, before the total below is known.
            cluster.Write();

            // usage is overwritten on each success, so it ends up describing the last license
            // loaned.
            if (usage != null)
            {
              usage.EventType = UsageEventType.LoanOut;
              usage.HostName = user.HostName;
              usage.UserName = user.UserName;
              usage.LicenseId = lic.Header.ToString();
              usage.LicenseTitle = lic.Data.LicenseTitle;
              usage.BuildType = lic.Header.BuildTypeString;
              if (usage.TrackUsage)
              {
                int total_licenses = 0, used_licenses = 0;
                GetProductUsage(productId, ref total_licenses, ref used_licenses);
                usage.TotalLicenses = total_licenses;
                usage.UsedLicenses = used_licenses;
              }
            }

            num_licenses_loaned_out++;

            // The license returned is a new ZooLicense built from the first one loaned, not the
            // table's own object.
            if (null == new_lic)
              new_lic = new ZooLicense(lic);
          }
        }

        // Make sure the loanout succeeds
        if ((num_licenses_loaned_out == user.ProcessorCount) && (null != new_lic))
          return new_lic;
      }

      return null;
    }

    /// <summary>
    /// Returns true only when loans on exactly ProcessorCount clusters matching the header are
    /// handed back. Each successful LoanIn writes its cluster and, if usage is given, refills it,
    /// so usage describes the last one.
    /// </summary>
    public bool LoanInLicenses(ZooLicenseUser user, ZooLicenseHeader header, ref ZooUsageItem usage)
    {
      if (null == user)
        return false;

      if (false == user.IsValid())
        return false;

      if (null == header)
        return false;

      if (false == header.IsValid())
        return false;

      int num_loaned_in_licenses = 0;

      lock (m_locker)
      {
        var licenses_loaned_out_to_cluster = FindLoanedOutLicenses(user, header);
        foreach (ZooLicenseCluster cluster in licenses_loaned_out_to_cluster)
        {
          // Picks the license by the header's product id and build type.
          ZooLicense lic = cluster.FindLicense(header.ProductId, header.BuildType);

          if ((null != lic) && (lic.LoanIn(user, header)))
          {
            cluster.Write();

            if (null != usage)
            {
              usage.EventType = UsageEventType.LoanIn;
              usage.HostName = user.HostName;
              usage.UserName = user.UserName;
              usage.LicenseId = lic.Header.ToString();
              usage.LicenseTitle = lic.Data.LicenseTitle;
              usage.BuildType = lic.Header.BuildTypeString;
              if (usage.TrackUsage)
              {
                int total_licenses = 0, used_licenses = 0;
                GetProductUsage(header.ProductId, ref total_licenses, ref used_licenses);
                usage.TotalLicenses = total_licenses;
                usage.UsedLicenses = used_licenses;
              }
            }

            num_loaned_in_licenses++;
          }
        }
      }

      return (num_loaned_in_licenses == user.ProcessorCount);
    }

    /// <summary>
    /// Limits V to the range L..H. For example, Clamp(90, 1, 30) is 30, Clamp(0, 1, 30) is 1 and
    /// Clamp(10, 1, 30) is 10. L is checked first, so when L &gt; H, any V below L gives L.
    /// </summary>
    private int Clamp(int V, int L, int H)
    {
      if (V<L)
        return L;
      if (V>H)
        return H;
      return V;
    }

    /// <summary>
    /// Checks out licenses for offline use. It throws FaultException when check-out is disabled;
    /// that test runs after the user is validated and before the header is. It uses the user's
    /// loaned clusters, or else clusters already checked out to the user. With limited check-out,
    /// expiry is now plus the configured interval in days, clamped for educational titles. Example:
    /// interval 60 and an educational maximum of 30 give 30 days for an educational license and 60
    /// for the rest. The status is returned only when ProcessorCount check-outs succeed.
    /// </summary>
    public ZooLicenseStatus CheckOutLicenses(ZooLicenseUser user, ZooLicenseHeader header, ref ZooUsageItem usage)
    {
      if (null == user)
        return null;

      if (false == user.IsValid())
        return null;

      if (false == ZooServiceConfig.TheServiceConfig.LicenseCheckOutEnabled)
      {
        throw new FaultException("License check out not enabled on this Zoo server.");
      }

      if (null == header)
        return null;

      if (false == header.IsValid())
        return null;

      lock (m_locker)
      {
        // Retrieve licenses already loaned/checked out to this user/process
        var license_clusters = FindLoanedOutLicenses(user, header);
        if (0 == license_clusters.Count())
        {
          // check if the user's licenses are already assigned for check-out
          license_clusters = FindCheckedOutLicenses(user, header);
        }

        int num_licenses_checked_out = 0;
        ZooLicenseStatus status = null;
        foreach (ZooLicenseCluster cluster in license_clusters)
        {
          ZooLicense lic = cluster.FindLicense(header, user.IsServer());

          if (null != lic)
          {
            // different checkout policies for educational versus other licenses
            int idx = lic.Data.LicenseTitle.IndexOf("Educational", StringComparison.OrdinalIgnoreCase);
            bool is_educational = (idx >= 0);

            DateTime? check_out_time = null;

            if (ZooServiceConfig.TheServiceConfig.LicenseCheckOutLimited)
            {
              DateTime currtime = DateTime.UtcNow;

              int interval = ZooServiceConfig.TheServiceConfig.LicenseCheckOutInterval;

              if (is_educational)
              {
                interval = Clamp(interval, ZooServiceConfig.MIN_CHECKOUT_INTERVAL, ZooServiceConfig.MAX_EDU_CHECKOUT_INTERVAL);
              }

              // The interval counts days from the current UTC time.
              check_out_time = new Nullable<DateTime>(currtime.AddDays(interval));
            }
            else if (is_educational)
            {
              // educational licenses need to re-checkout even if the time interval is not limited
              check_out_time = new Nullable<DateTime>(DateTime.UtcNow.AddDays(ZooServiceConfig.MAX_EDU_CHECKOUT_INTERVAL));
            }

            // For a license that is not educational under unlimited check-out, check_out_time
            // stays null.
            if (lic.CheckOut(user, header, check_out_time))
            {
              cluster.Write();

              if (usage != null)
              {
                usage.EventType = UsageEventType.CheckOut;
                usage.HostName = user.HostName;
                usage.UserName = user.UserName;
                usage.LicenseId = lic.Header.ToString();
                usage.LicenseTitle = lic.Data.LicenseTitle;
                usage.BuildType = lic.Header.BuildTypeString;
                if (usage.TrackUsage)
                {
                  int total_licenses = 0, used_licenses = 0;
                  GetProductUsage(header.ProductId, ref total_licenses, ref used_licenses);
                  usage.TotalLicenses = total_licenses;
                  usage.UsedLicenses = used_licenses;
                }
              }

              num_licenses_checked_out++;

              if (null == status)
                status = new ZooLicenseStatus(lic.Status);
            }
          }
        }

        // Return the license status
        if (num_licenses_checked_out == user.ProcessorCount)
          return status;
      }

      return null;
    }

    /// <summary>
    /// Checks licenses back in. It looks only at clusters checked out to this user that match the
    /// header, and FindCheckedOutLicenses yields those only when there are exactly ProcessorCount
    /// of them. The status of the first check-in is returned when every check-in succeeds.
    /// </summary>
    public ZooLicenseStatus CheckInLicenses(ZooLicenseUser user, ZooLicenseHeader header, ref ZooUsageItem usage)
    {
      if (null == user)
        return null;

      if (false == user.IsValid())
        return null;

      if (null == header)
        return null;

      if (false == header.IsValid())
        return null;

      lock (m_locker)
      {
        // Retrieve licenses already loaned/checked out to this user/process
        var license_clusters = FindCheckedOutLicenses(user, header);

        int num_licenses_checked_in = 0;
        ZooLicenseStatus status = null;
        foreach (ZooLicenseCluster cluster in license_clusters)
        {
          ZooLicense lic = cluster.FindLicense(header, user.IsServer());

          if ((null != lic) && (lic.CheckIn(user, header)))
          {
            cluster.Write();

            if (usage != null)
            {
              usage.EventType = UsageEventType.CheckIn;
              usage.HostName = user.HostName;
              usage.UserName = user.UserName;
              usage.LicenseId = lic.Header.ToString();
              usage.LicenseTitle = lic.Data.LicenseTitle;
              usage.BuildType = lic.Header.BuildTypeString;
              if (usage.TrackUsage)
              {
                int total_licenses = 0, used_licenses = 0;
                GetProductUsage(header.ProductId, ref total_licenses, ref used_licenses);
                usage.TotalLicenses = total_licenses;
                usage.UsedLicenses = used_licenses;
              }
            }

            num_licenses_checked_in++;

            if (null == status)
              status = new ZooLicenseStatus(lic.Status);
          }
        }

        // Return the license status
        if (num_licenses_checked_in == user.ProcessorCount)
          return status;
      }

      return null;
    }

    /// <summary>
    /// Updates the user's held licenses in the same search order as CheckOutLicenses. The usage
    /// record gets no license totals here. Returns true when exactly ProcessorCount updates
    /// succeed.
    /// </summary>
    public bool UpdateLicenses(ZooLicenseUser user, ZooLicenseHeader header, ref ZooUsageItem usage)
    {
      if (null == user)
        return false;

      if (false == user.IsValid())
        return false;

      if (null == header)
        return false;

      if (false == header.IsValid())
        return false;

      int num_licenses_updated = 0;

      lock (m_locker)
      {
        // Retrieve licenses already loaned/checked out to this user/process
        var license_clusters = FindLoanedOutLicenses(user, header);
        if (0 == license_clusters.Count())
        {
          // check if the user's licenses are already assigned for check-out
          license_clusters = FindCheckedOutLicenses(user, header);
        }

        foreach (ZooLicenseCluster cluster in license_clusters)
        {
          ZooLicense lic = cluster.FindLicense(header, user.IsServer());

          if ((null != lic) && (lic.Update(user, header)))
          {
            cluster.Write();

            if (null != usage)
            {
              usage.EventType = UsageEventType.Update;
              usage.HostName = user.HostName;
              usage.UserName = user.UserName;
              usage.LicenseId = lic.Header.ToString();
              usage.LicenseTitle = lic.Data.LicenseTitle;
              usage.BuildType = lic.Header.BuildTypeString;
            }

            num_licenses_updated++;
          }
        }
      }

      return (num_licenses_updated == user.ProcessorCount);
    }

    /// <summary>
    /// Runs on each timer tick: first the recovery pass, then, when usage tracking is enabled, the
    /// queued usage items are written.
    /// </summary>
    private void OnRecoveryTimerElapsed(object sender, ElapsedEventArgs e)
    {
      RecoverLicenses();

      if (ZooServiceConfig.TheServiceConfig.UsageTrackingEnabled)
      {
        ZooUsageQueue.TheUsageQueue.Write();
      }
    }

    /// <summary>
    /// Makes one pass over every license. The first matching branch applies. A loaned license that
    /// Recover accepts is written and logged as Recover. Otherwise, in a checked-out cluster whose
    /// license check-out has expired, the status is reset and logged as CheckOutExpire. Otherwise,
    /// a license that has an expiry and is expired removes its whole cluster from the table and
    /// deletes its file.
    /// </summary>
    public void RecoverLicenses()
    {
      lock (m_locker)
      {
        // ToList takes a snapshot, so removing a cluster in the expiry branch does not break this
        // outer enumeration.
        foreach (ZooLicenseCluster cluster in m_clusters.ToList())
        {
          foreach (ZooLicense lic in cluster.Licenses)
          {
            if (lic.IsLoanedOut() && lic.Recover())
            {
              cluster.Write();

              ZooUsageItem usage = new ZooUsageItem();
              usage.EventType = UsageEventType.Recover;
              usage.HostName = "";
              usage.UserName = "";
              usage.LicenseId = lic.Header.ToString();
              usage.LicenseTitle = lic.Data.LicenseTitle;
              usage.BuildType = lic.Header.BuildTypeString;
              ZooService.WriteEventLogTransaction(usage, EventLogEntryType.Warning);
            }
            else if (cluster.IsCheckedOut() && lic.Status.IsCheckOutExpired())
            {
              // Initialize the license status
              lic.Status.Initialize();
              cluster.Write();

              ZooUsageItem usage = new ZooUsageItem();
              usage.EventType = UsageEventType.CheckOutExpire;
              usage.HostName = "";
              usage.UserName = "";
              usage.LicenseId = lic.Header.ToString();
              usage.LicenseTitle = lic.Data.LicenseTitle;
              usage.BuildType = lic.Header.BuildTypeString;
              ZooService.WriteEventLogTransaction(usage, EventLogEntryType.Warning);
            }
            else if (lic.Data.LicenseExpires())
            {
              if (lic.Data.IsLicenseExpired())
              {
                // One expired license drops the entire cluster, together with any other licenses
                // it holds.
                m_clusters.Remove(cluster);
                cluster.Delete();

                ZooUsageItem usage = new ZooUsageItem();
                usage.EventType = UsageEventType.LicenseExpire;
                usage.HostName = "";
                usage.UserName = "";
                usage.LicenseId = lic.Header.ToString();
                usage.LicenseTitle = lic.Data.LicenseTitle;
                usage.BuildType = lic.Header.BuildTypeString;
                ZooService.WriteEventLogTransaction(usage, EventLogEntryType.Warning);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Forcibly frees a license matching the header in a cluster that is not available. A loaned or
    /// checked-out license is reset to its initial status, written and logged as ForceLoanIn or
    /// ForceCheckIn, and true is returned. Otherwise false is returned.
    /// </summary>
    public bool ForceRecoverLicenses(ZooLicenseHeader header)
    {
      if (null == header)
        return false;

      if (false == header.IsValid())
        return false;

      lock (m_locker)
      {
        ZooLicenseCluster cluster = FindRecoverableLicense(header);
        ZooLicense rec_lic = cluster.FindLicense(header);

        if (null != rec_lic)
        {
          // Check if the license is currently loaned out
          if (rec_lic.IsLoanedOut())
          {
            // Initialize the license
            rec_lic.Status.Initialize();
            cluster.Write();

            ZooUsageItem usage = new ZooUsageItem();
            usage.EventType = UsageEventType.ForceLoanIn;
            usage.HostName = "";
            usage.UserName = "";
            usage.LicenseId = rec_lic.Header.ToString();
            usage.LicenseTitle = rec_lic.Data.LicenseTitle;
            usage.BuildType = rec_lic.Header.BuildTypeString;
            ZooService.WriteEventLogTransaction(usage, EventLogEntryType.Warning);

            return true;
          }
          else if (rec_lic.IsCheckedOut())
          {
            rec_lic.Status.Initialize();
            cluster.Write();

            ZooUsageItem usage = new ZooUsageItem();
            usage.EventType = UsageEventType.ForceCheckIn;
            usage.HostName = "";
            usage.UserName = "";
            usage.LicenseId = rec_lic.Header.ToString();
            usage.LicenseTitle = rec_lic.Data.LicenseTitle;
            usage.BuildType = rec_lic.Header.BuildTypeString;
            ZooService.WriteEventLogTransaction(usage, EventLogEntryType.Warning);

            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Returns null when the table is empty, but an empty list when every license is invalid. The
    /// list holds the table's own license objects.
    /// </summary>
    public List<ZooLicense> GetLicenses()
    {
      if (0 == m_clusters.Count)
        return null;

      lock (m_locker)
      {
        List<ZooLicense> licenses = new List<ZooLicense>();
        foreach (ZooLicense license in Licenses)
        {
          if (license.IsValid())
          {
            licenses.Add(license);
          }
        }
        return licenses;
      }
    }

    /// <summary>
    /// Builds one row per license in each valid cluster. The serial column joins serial and
    /// instance: serial S instance 2 shows as "S (2)". Returns null when the table is empty.
    /// </summary>
    public List<ZooWebLicenseStatus> GetWebStatus()
    {
      if (0 == m_clusters.Count)
        return null;

      lock (m_locker)
      {
        List<ZooWebLicenseStatus> result = new List<ZooWebLicenseStatus>();
        foreach (ZooLicenseCluster cluster in m_clusters)
        {
          if (cluster.IsValid())
          {
            foreach (ZooLicense license in cluster.Licenses)
            {
              ZooWebLicenseStatus status = new ZooWebLicenseStatus();
              status.LicenseTitle = license.Data.LicenseTitle;
              status.BuildType = license.Header.BuildTypeString;
              status.SerialNumber = string.Format("{0} ({1})", license.Data.SerialNumber, license.Header.LicenseInstance.ToString());
              status.State = license.Status.LicenseStateString;
              status.HostName = license.Status.User.HostName;
              status.UserName = license.Status.User.UserName;
              status.ClusterId = cluster.ClusterId;
              result.Add(status);
            }
          }
        }
        return result;
      }
    }

    /// <summary>
    /// Counts the licenses in every cluster through the Licenses enumeration.
    /// </summary>
    public int GetLicenseCount()
    {
      lock (m_locker)
      {
        return Licenses.Count();
      }
    }

    /// <summary>
    /// Returns the first cluster with this id, or null.
    /// </summary>
    public ZooLicenseCluster GetCluster(Guid clusterId)
    {
      lock (m_locker)
      {
        foreach (ZooLicenseCluster cluster in m_clusters)
        {
          if (cluster.ClusterId == clusterId)
          {
            return cluster;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Returns the table's own list, so changes made through it change the table.
    /// </summary>
    public List<ZooLicenseCluster> GetClusters()
    {
      return m_clusters;
    }

    /// <summary>
    /// Counts loaded licenses per product id. Example: two licenses of product P and one of Q give
    /// {P: 2, Q: 1}. Returns null when the table is empty.
    /// </summary>
    public Dictionary<Guid, int> GetLicenseCounts()
    {
      if (0 == m_clusters.Count)
        return null;

      lock (m_locker)
      {
        Dictionary<Guid, int> result = new Dictionary<Guid, int>();
        foreach (ZooLicense license in Licenses)
        {
          Guid productId = license.Header.ProductId;
          if (result.ContainsKey(productId))
          {
            result[productId]++;
          }
          else
          {
            result.Add(productId, 1);
          }
        }
        return result;
      }
    }

    /// <summary>
    /// Returns the first loaded license whose header Equals the given one. LoadLicense uses it to
    /// skip headers already loaded.
    /// </summary>
    private ZooLicense FindLicense(ZooLicenseHeader header)
    {
      if (null == header)
        return null;

      if (false == header.IsValid())
        return null;

      foreach (ZooLicense entry in Licenses)
      {
        if (entry.Header.Equals(header))
        {
          return entry;
        }
      }

      return null;
    }

    /// <summary>
    /// Lazily yields every license, cluster by cluster. m_clusters is a List, so changing it while
    /// the enumeration is in progress throws InvalidOperationException.
    /// </summary>
    private IEnumerable<ZooLicense> Licenses
    {
      get
      {
        foreach (ZooLicenseCluster cluster in m_clusters)
        {
          foreach (ZooLicense license in cluster.Licenses)
          {
            yield return license;
          }
        }
        yield break;
      }
    }

    /// <summary>
    /// Matches on equal Data and the same LicenseInstance only. Two instances of one serial are
    /// therefore distinct entries.
    /// </summary>
    private ZooLicense FindLicense(ZooLicense license)
    {
      if (null == license)
        return null;

      if (false == license.IsValid())
        return null;

      foreach (ZooLicense entry in Licenses)
      {
        if (license.Data.Equals(entry.Data) && (license.Header.LicenseInstance == entry.Header.LicenseInstance))
        {
          return entry;
        }
      }

      return null;
    }

    /// <summary>
    /// Collects available clusters holding a license of the product; Unspecified accepts any build
    /// type. A cluster is added once for each matching license it holds. The result has exactly
    /// licenseCount entries or none. Example: licenseCount 2 and only one matching cluster gives an
    /// empty array.
    /// </summary>
    private ZooLicenseCluster[] FindAvailableLicenses(Guid product_id, LicenseBuildType productBuildType, int licenseCount)
    {
      List<ZooLicenseCluster> licenses = new List<ZooLicenseCluster>();

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (cluster.IsAvailable())
        {
          foreach (ZooLicense lic in cluster.Licenses)
          {
            if (lic.Header.ProductId.Equals(product_id))
            {
              // LicenseBuildType.Unspecified matches any build type.
              if (productBuildType != LicenseBuildType.Unspecified)
              {
                if (false == lic.Header.BuildType.Equals(productBuildType))
                {
                  continue;
                }
              }
              licenses.Add(cluster);
              if (licenses.Count == licenseCount)
              {
                return licenses.ToArray();
              }
            }
          }
        }
      }

      if (licenses.Count != licenseCount)
      {
        licenses.Clear();
      }

      return licenses.ToArray();
    }

    /// <summary>
    /// Returns the first cluster holding a license with exactly this product id and build type.
    /// Unspecified is not a wildcard here.
    /// </summary>
    private ZooLicenseCluster FindLicense(Guid productId, LicenseBuildType buildType)
    {
      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        foreach (ZooLicense lic in cluster.Licenses)
        {
          if (lic.Header.ProductId == productId && lic.Header.BuildType == buildType)
          {
            return cluster;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Returns the first license whose header equals the given one, from clusters IsUsedBy reports
    /// for this user, or null.
    /// </summary>
    private ZooLicense FindUsedLicense(ZooLicenseUser user, ZooLicenseHeader header)
    {
      if (null == user)
        return null;

      if (false == user.IsValid())
        return null;

      if (null == header)
        return null;

      if (false == header.IsValid())
        return null;

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (cluster.IsUsedBy(user))
        {
          foreach (ZooLicense lic in cluster.Licenses)
          {
            if (lic.Header.Equals(header))
            {
              return lic;
            }
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Returns every cluster loaned to the user that has a license for the product and build type.
    /// There is no count check.
    /// </summary>
    private ZooLicenseCluster[] FindLoanedOutLicenses(ZooLicenseUser user, Guid productId, LicenseBuildType productBuildType)
    {
      List<ZooLicenseCluster> licenses = new List<ZooLicenseCluster>();

      if (null == user)
        return licenses.ToArray();

      if (false == user.IsValid())
        return licenses.ToArray();

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (cluster.IsLoanedOutTo(user))
        {
          ZooLicense lic = cluster.FindLicense(productId, productBuildType);
          if (null != lic)
          {
            licenses.Add(cluster);
          }
        }
      }

      return licenses.ToArray();
    }

    /// <summary>
    /// Like the productId overload but matches by header with the user's IsServer flag; there is no
    /// count check either.
    /// </summary>
    private ZooLicenseCluster[] FindLoanedOutLicenses(ZooLicenseUser user, ZooLicenseHeader header)
    {
      List<ZooLicenseCluster> licenses = new List<ZooLicenseCluster>();

      if (null == user)
        return licenses.ToArray();

      if (false == user.IsValid())
        return licenses.ToArray();

      if (null == header)
        return licenses.ToArray();

      if (false == header.IsValid())
        return licenses.ToArray();

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (cluster.IsLoanedOutTo(user))
        {
          ZooLicense lic = cluster.FindLicense(header, user.IsServer());
          if (null != lic)
          {
            licenses.Add(cluster);
          }
        }
      }

      return licenses.ToArray();
    }

    /// <summary>
    /// All or nothing: when the matching clusters checked out to the user do not number exactly
    /// ProcessorCount, the result is empty. Example: ProcessorCount 2 with one match gives an empty
    /// array.
    /// </summary>
    private ZooLicenseCluster[] FindCheckedOutLicenses(ZooLicenseUser user, ZooLicenseHeader header)
    {
      List<ZooLicenseCluster> licenses = new List<ZooLicenseCluster>();

      if (null == user)
        return licenses.ToArray();

      if (false == user.IsValid())
        return licenses.ToArray();

      if (null == header)
        return licenses.ToArray();

      if (false == header.IsValid())
        return licenses.ToArray();

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (cluster.IsCheckedOutTo(user))
        {
          ZooLicense lic = cluster.FindLicense(header, user.IsServer());
          if (null != lic)
          {
            licenses.Add(cluster);
          }
        }
      }

      if (licenses.Count() != user.ProcessorCount)
      {
        licenses.Clear();
      }

      return licenses.ToArray();
    }

    /// <summary>
    /// Unlike the other overloads, returns null rather than an empty array for a null or invalid
    /// user. There is no count check.
    /// </summary>
    private ZooLicenseCluster[] FindCheckedOutLicenses(ZooLicenseUser user, Guid productId, LicenseBuildType productBuildType)
    {
      List<ZooLicenseCluster> licenses = new List<ZooLicenseCluster>();

      if (null == user)
        return null;

      if (false == user.IsValid())
        return null;

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (cluster.IsCheckedOutTo(user))
        {
          ZooLicense lic = cluster.FindLicense(productId, productBuildType);
          if (null != lic)
          {
            licenses.Add(cluster);
          }
        }
      }

      return licenses.ToArray();
    }

    /// <summary>
    /// Returns the first cluster that is not available and holds a license matching the header, or
    /// null.
    /// </summary>
    private ZooLicenseCluster FindRecoverableLicense(ZooLicenseHeader header)
    {
      if (null == header)
        return null;

      if (false == header.IsValid())
        return null;

      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        if (false == cluster.IsAvailable())
        {
          if (null != cluster.FindLicense(header))
          {
            return cluster;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Returns every cluster with a license GetMatchingLicense pairs with the header. If any such
    /// license is not Available, it returns an empty list instead, so nothing is deleted partly.
    /// Takes no lock of its own.
    /// </summary>
    internal IReadOnlyCollection<ZooLicenseCluster> FindDeletableLicenses(ZooLicenseHeader header)
    {
      if (null == header)
        return new List<ZooLicenseCluster>();

      if (false == header.IsValid())
        return new List<ZooLicenseCluster>();

      List<ZooLicenseCluster> ret = new List<ZooLicenseCluster>();
      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        ZooLicense lic = cluster.GetMatchingLicense(header);
        if (lic != null)
        {
          if (lic.Status.StateType != LicenseStateType.Available)
          {
            return new List<ZooLicenseCluster>();
          }
          ret.Add(cluster);
        }
      }
      return ret;
    }

    /// <summary>
    /// Counts every license of the product as total. A license counts as used when its whole
    /// cluster is not available. Example: three single-license clusters of the product with one
    /// loaned gives total 3 and used 1.
    /// </summary>
    private void GetProductUsage(Guid productId, ref int totalLicenses, ref int usedLicenses)
    {
      totalLicenses = 0;
      usedLicenses = 0;
      foreach (ZooLicenseCluster cluster in m_clusters)
      {
        bool licenseIsLoanedOut = false == cluster.IsAvailable();
        foreach (ZooLicense license in cluster.Licenses)
        {
          if (license.Header.ProductId == productId)
          {
            totalLicenses++;
            usedLicenses += (licenseIsLoanedOut ? 1 : 0);
          }
        }
      }
    }
  }
}
