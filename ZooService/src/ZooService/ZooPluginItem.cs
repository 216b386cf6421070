/*
 * Pairs a loaded plugin instance with the path of the file it came from, so the plugin table can
 * report and compare plugins. An item is valid only while it holds a non-null plugin. Each
 * property that reads from the plugin returns Guid.Empty or null for an invalid item instead of
 * throwing. Equality needs both plugin IDs to match, and the key text mask is available only from
 * plugins that also implement IZooPlugin2.
 */
using System;

namespace ZooService
{
  public class ZooPluginItem
  {
    private ZooPlugin.IZooPlugin m_plugin;
    private string m_filename;

    public ZooPluginItem()
    {
      m_plugin = null;
      m_filename = string.Empty;
    }

    public ZooPluginItem(ZooPlugin.IZooPlugin plugin, string filename)
    {
      // The result of Create is discarded, so a null plugin yields an invalid item whose Filename
      // is null rather than empty.
      Create(plugin, filename);
    }

    /// <summary>
    /// Returns false and leaves both fields untouched when plugin is null, so a failed call never
    /// clears an item that was already valid.
    /// </summary>
    public bool Create(ZooPlugin.IZooPlugin plugin, string filename)
    {
      if (null != plugin)
      {
        m_plugin = plugin;
        m_filename = filename;
        return true;
      }
      return false;
    }

    public ZooPlugin.IZooPlugin Plugin
    {
      get
      {
        return m_plugin;
      }
    }

    public string Filename
    {
      get
      {
        return m_filename;
      }
    }

    public Guid ZooPluginId
    {
      get
      {
        if (IsValid())
          return m_plugin.ZooPluginId();
        return Guid.Empty;
      }
    }

    public Guid RhinoPluginId
    {
      get
      {
        if (IsValid())
          return m_plugin.RhinoPluginId();
        return Guid.Empty;
      }
    }

    public string ProductTitle
    {
      get
      {
        if (IsValid())
          return m_plugin.ProductTitle();
        return null;
      }
    }

    public string ProductKeyTextMask
    {
      get
      {
        if(IsValid())
        {
          // Plugins that implement only IZooPlugin fail this cast and get a null mask.
          ZooPlugin.IZooPlugin2 plugin = Plugin as ZooPlugin.IZooPlugin2;
          if( plugin != null )
          {
            return plugin.ProductKeyTextMask();
          }
        }
        return null;
      }
    }

    public bool IsValid()
    {
      return (null != m_plugin);
    }

    public override bool Equals(object obj)
    {
      // An invalid item is never equal to anything, not even to itself, because every later check
      // starts from this false.
      bool bEquals = IsValid();
      if (bEquals)
      {
        bEquals = (null != obj);
      }

      if (bEquals)
      {
        ZooPluginItem other = obj as ZooPluginItem;
        bEquals = (null != other);

        if (bEquals)
        {
          bEquals = ZooPluginId.Equals(other.ZooPluginId);
        }

        if (bEquals)
        {
          // Two items with the same ZooPluginId but different RhinoPluginId are not equal, yet
          // they still hash alike, which hashing allows.
          bEquals = RhinoPluginId.Equals(other.RhinoPluginId);
        }
      }

      return bEquals;
    }

    /// <summary>
    /// Hash comes from ZooPluginId, which Equals compares, so equal items hash alike.
    /// </summary>
    public override int GetHashCode()
    {
      return ZooPluginId.GetHashCode();
    }

    /// <summary>
    /// Returns null for an invalid item.
    /// </summary>
    public override string ToString()
    {
      if (IsValid())
      {
        return (ZooPluginId.ToString() + "." + ProductTitle);
      }
      return null;
    }
  }
}
