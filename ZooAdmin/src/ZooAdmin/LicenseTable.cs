/*
 * Keeps the admin window's license clusters in a list and turns them into rows for an Eto tree
 * grid. A cluster is added only if its ClusterId is not already present. Status updates are
 * matched to licenses by header, and whole clusters are removed by index or by license id. Reading
 * TreeGridItems first sorts the list in place by SortByColumn and SortAscending. It then wraps
 * each cluster in a LicenseClusterGridItem, with one LicenseGridItem child per license when the
 * cluster holds more than one. OnLicenseListChanged is raised after a matched status update and
 * after clearing.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using ZooCommon;

namespace ZooAdmin
{
  /// <summary>
  /// Grid row for a whole cluster; a one-license cluster shows that license's own values, any other
  /// shows the cluster's own properties.
  /// </summary>
  class LicenseClusterGridItem : TreeGridItem
  {
    public ZooLicenseCluster Cluster { get; }

    public LicenseClusterGridItem(ZooLicenseCluster cluster)
    {
      Cluster = cluster;
    }

    /// <summary>
    /// The column id is cast to LicenseTableColumn, and an id with no case here gives an empty
    /// string. When Licenses.Count is 1 the row reads Licenses[0], which is why TreeGridItems adds
    /// no child row for a single license; any other count reads the cluster's properties.
    /// </summary>
    public override object GetValue(int columnId)
    {
      switch ((LicenseTableColumn)columnId)
      {
        case LicenseTableColumn.Computer:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].Computer : Cluster.Computer;
        case LicenseTableColumn.Product:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].Product : Cluster.Product;
        case LicenseTableColumn.SerialNo:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].SerialNo : Cluster.SerialNo;
        case LicenseTableColumn.State:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].State : Cluster.State;
        case LicenseTableColumn.Type:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].Type : Cluster.Type;
        case LicenseTableColumn.User:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].User : Cluster.User;
        case LicenseTableColumn.DateAssigned:
          return Cluster.Licenses.Count == 1 ? Cluster.Licenses[0].DateAssigned : Cluster.DateAssigned;
      }
      return "";
    }
  }

  /// <summary>
  /// Child row for one license inside a cluster of two or more, built only by TreeGridItems.
  /// </summary>
  class LicenseGridItem : TreeGridItem
  {
    public ZooLicense License { get; }

    public LicenseGridItem(ZooLicense license)
    {
      License = license;
    }

    /// <summary>
    /// Columns without a case here return an empty string.
    /// </summary>
    public override object GetValue(int columnId)
    {
      switch ((LicenseTableColumn)columnId)
      {
        case LicenseTableColumn.Computer:
          return License.Computer;
        case LicenseTableColumn.Product:
          return License.Product;
        case LicenseTableColumn.SerialNo:
          return License.SerialNo;
        case LicenseTableColumn.State:
          return License.State;
        case LicenseTableColumn.Type:
          return License.Type;
        case LicenseTableColumn.User:
          return License.User;
      }
      return "";
    }
  }

  class LicenseTable : List<ZooLicenseCluster>
  {
    /// <summary>
    /// Raised with no arguments after UpdateLicense changes a matched cluster and after
    /// DeleteAllLicenses; while null, nothing is notified.
    /// </summary>
    public LicenseListChanged OnLicenseListChanged;
    public LicenseTable() { }
    public List<ZooLicenseCluster> SelectedItems
    {
      get
      {
        return new List<ZooLicenseCluster>();
      }
    }

    /// <summary>
    /// Both are read only when TreeGridItems is built; a column with no sort case there leaves the
    /// current order unchanged.
    /// </summary>
    internal LicenseTableColumn SortByColumn { get; set; }
    internal bool SortAscending { get; set; }
    /// <summary>
    /// Lookup is by ClusterId, so adding a cluster whose id is already present does nothing and the
    /// list keeps one entry.
    /// </summary>
    public void AddLicense(ZooLicenseCluster cluster)
    {
      if (null == FindCluster(cluster))
      {
        Add(cluster);
      }
    }

    /// <summary>
    /// A status whose header is in no cluster changes nothing.
    /// </summary>
    internal void UpdateLicense(ZooAdminStatus status)
    {
      // A null or invalid status is ignored. Only the first cluster holding a matching header is
      // changed, but every license in it whose header compares equal gets the new status.
      if (null != status && status.IsValid())
      {
        var cluster = FindCluster(status.LicenseHeader);
        if (null == cluster)
          return;
        foreach( var x in cluster.Licenses)
        {
          if( x.Header.CompareTo(status.LicenseHeader) == 0)
          {
            x.Status = status.LicenseStatus;
          }
        }
        OnLicenseListChanged?.Invoke();
      }
    }

    /// <summary>
    /// The index is into this list, whose order is whatever the last TreeGridItems sort left; an
    /// out-of-range index removes nothing and returns false.
    /// </summary>
    public bool DeleteLicense(int index)
    {
      var rc = false;
      if (index >= 0 && index < Count)
      {
        RemoveAt(index);
        rc = true;
      }
      return rc;
    }

    public void DeleteLicenses(ZooLicenseHeader header)
    {
      if (null != header && header.IsValid())
      {
        // A cluster is listed once per matching license, so it may appear more than once; Remove
        // on a later copy finds nothing and returns false.
        var cluster_list = FindClustersByLicenseId(header.LicenseId);
        foreach (var x in cluster_list)
        {
          Remove(x);
        }
      }
    }

    public void DeleteAllLicenses()
    {
      Clear();
      OnLicenseListChanged?.Invoke();
    }

    ZooLicenseCluster FindCluster(ZooLicenseCluster cluster)
    {
      foreach (var x in this)
      {
        if (x.ClusterId == cluster.ClusterId)
        {
          return x;
        }
      }
      return null;
    }

    /// <summary>
    /// Clusters are searched in current list order and the first one holding a license whose header
    /// compares equal to zero is returned.
    /// </summary>
    ZooLicenseCluster FindCluster(ZooLicenseHeader header)
    {
      foreach (var x in this)
      {
        foreach (var l in x.Licenses)
        {
          if (l.Header.CompareTo(header) == 0)
          {
            return x;
          }
        }
      }
      return null;
    }

    public List<ZooLicenseCluster> FindClustersByLicenseId(Guid licenseId)
    {
      var rc = new List<ZooLicenseCluster>();
      foreach (var x in this)
      {
        foreach (var l in x.Licenses)
        {
          if (l.Header.LicenseId.Equals(licenseId))
          {
            rc.Add(x);
          }
        }
      }
      return rc;
    }

    public TreeGridItemCollection TreeGridItems
    {
      get
      {
        var item_collection = new TreeGridItemCollection();
        // Sorting reorders this list itself, so later index-based calls such as DeleteLicense see
        // the sorted order. Keys come from SortKey and compare ordinally, so case matters: "Zoo"
        // sorts before "apple" because 'Z' (90) is below 'a' (97).
        switch (SortByColumn)
        {
          case LicenseTableColumn.Product:
            // The comparison is negated for descending order.
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("product"), y.SortKey("product"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
          case LicenseTableColumn.Type:
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("type"), y.SortKey("type"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
          case LicenseTableColumn.DateAssigned:
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("date"), y.SortKey("date"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
          case LicenseTableColumn.Computer:
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("computer"), y.SortKey("computer"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
          case LicenseTableColumn.State:
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("state"), y.SortKey("state"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
          case LicenseTableColumn.SerialNo:
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("sn"), y.SortKey("sn"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
          case LicenseTableColumn.User:
            Sort((ZooLicenseCluster x, ZooLicenseCluster y) => string.Compare(x.SortKey("user"), y.SortKey("user"), StringComparison.Ordinal) * (SortAscending ? 1 : -1));
            break;
        }

        foreach (var cluster in this)
        {
          var cluster_item = new LicenseClusterGridItem(cluster);
          // One-license clusters get no children because LicenseClusterGridItem already shows that
          // license's values in the parent row.
          if (cluster.Licenses.Count > 1)
          {
            foreach (var x in cluster.Licenses)
            {
              var license_item = new LicenseGridItem(x);
              cluster_item.Children.Add(license_item);
            }
          }
          item_collection.Add(cluster_item);
        }
        return item_collection;
      }
    }

    /// <summary>
    /// Compares Product case-insensitively by ordinal, unlike the case-sensitive ordinal sort in
    /// TreeGridItems; the descending form simply negates this result.
    /// </summary>
    public static int CompareProductAscending(ZooLicense a, ZooLicense b)
    {
      return CompareStrings(a.Product, b.Product);
    }

    public static int CompareProductDescending(ZooLicense a, ZooLicense b)
    {
      return -CompareProductAscending(a, b);
    }

    static int CompareStrings(string a, string b)
    {
      return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

  }
}
