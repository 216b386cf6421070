/*
 * Holds the product plugin headers for the admin tool as one shared observable collection reached
 * through ThePluginTable. FillTable clears it and fetches every plugin over a new AdminChannel. It
 * sorts them by title, ignoring case, and adds each released one, or all of them when
 * ShowUnreleasedPlugins is set. AddPlugin skips invalid headers and ones already present by
 * Equals, and FindPlugin looks up by header or by an id-or-title string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZooCommon;

namespace ZooAdmin
{
  class PluginTable : ObservableCollection<ZooPluginHeader>
  {
    PluginTable() { }
    /// <summary>
    /// Last list fetched by FillTable, unreleased plugins included; null before any fetch and after
    /// a failed one.
    /// </summary>
    static List<ZooPluginHeader> m_all_plugins;
    static PluginTable g_plugin_table;
    public static PluginTable ThePluginTable
    {
      get
      {
        // The constructor is private, so this lazily created instance is the only table.
        return g_plugin_table ?? (g_plugin_table = new PluginTable());
      }
    }

    bool m_ShowUnreleasedPlugins;
    public bool ShowUnreleasedPlugins
    {
      get { return m_ShowUnreleasedPlugins; }
      set
      {
        // Changing the flag fetches only when no list is held yet; with a list already held, the
        // table keeps its contents until FillTable runs again.
        if (value != m_ShowUnreleasedPlugins)
        {
          m_ShowUnreleasedPlugins = value;
          if (null == m_all_plugins)
          {
            string errormessage = null;
            FillTable(ref errormessage);
          }
        }
      }
    }

    public bool AddPlugin(ZooPluginHeader header)
    {
      var rc = false;
      if (null != header && header.IsValid())
      {
        var h = FindPlugin(header);
        if (null == h)
        {
          Add(header);
          rc = true;
        }
      }
      return rc;
    }

    public ZooPluginHeader FindPlugin(ZooPluginHeader header)
    {
      if (null != header && header.IsValid())
      {
        foreach (var x in this)
        {
          if (x.Equals(header))
            return x;
        }
      }
      return null;
    }

    public ZooPluginHeader FindPlugin(string str)
    {
      if (!string.IsNullOrEmpty(str))
      {
        Guid this_guid;
        // A string that parses as a Guid is matched only against ZooPluginId, never against
        // titles; any other string is compared to ProductTitle ignoring case.
        var is_guid = Guid.TryParse(str, out this_guid);
        foreach (var x in this)
        {
          if (is_guid)
          {
            if (x.ZooPluginId.Equals(this_guid))
              return x;
          }
          else if (x.ProductTitle.Equals(str, StringComparison.OrdinalIgnoreCase))
            return x;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns -1 with errorMessage set when the channel cannot be created or throws; otherwise
    /// returns the number of plugins added, which can be 0.
    /// </summary>
    public int FillTable(ref string errorMessage)
    {
      var plugin_table = ThePluginTable;
      if (null == plugin_table)
        return 0;
      plugin_table.Clear();
      m_all_plugins = null;
      try
      {
        var channel = new AdminChannel();
        if (channel.Create())
        {
          m_all_plugins = channel.GetPlugins();
          channel.Dispose();
          channel = null;
        }
        else
        {
          errorMessage = "Unable to get list of products. This is usually caused by having no active network connections.";
          return -1;
        }
      }
      catch (Exception ex)
      {
        errorMessage = ex.Message;
        return -1;
      }

      if (null != m_all_plugins)
      {
        // Sorting before adding puts the observable collection in title order, because items are
        // appended one by one.
        m_all_plugins.Sort((x, y) => string.Compare(x.ProductTitle, y.ProductTitle, StringComparison.OrdinalIgnoreCase));
        foreach (var x in m_all_plugins)
        {
          if (ShowUnreleasedPlugins || x.IsReleased)
          {
            plugin_table.AddPlugin(x);
          }
        }
      }
      return plugin_table.Count;
    }
  }
}
