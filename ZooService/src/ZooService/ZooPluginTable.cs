using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ZooService
{
  public class ZooPluginTable
  {
    #region members
    private Object m_lock;
    private List<ZooPluginItem> m_plugins;
    #endregion

    #region construction
    private ZooPluginTable()
    {
      m_lock = new Object();
      m_plugins = new List<ZooPluginItem>();
    }
    #endregion

    #region Static Instance Method
    private static ZooPluginTable m_plugin_table = null;

    public static ZooPluginTable ThePluginTable
    {
      get
      {
        if (null == m_plugin_table)
          m_plugin_table = new ZooPluginTable();
        return m_plugin_table;
      }
    }
    #endregion

    #region Common Methods
    public void Initialize()
    {
      LoadAllPlugins();
    }

    public void Uninitialize()
    {
      UnloadAllPlugins();
    }

    public int PluginCount
    {
      get
      {
        int rc = 0;
        lock (m_lock)
        {
          rc = m_plugins.Count;
        }
        return rc;
      }
    }
    #endregion

    #region Load / Unload Methods
    public int LoadAllPlugins()
    {
      string folder = ZooCommon.ZooServiceSettings.PluginFolder;
      if (!Directory.Exists(folder))
      {
        Directory.CreateDirectory(folder);
        if (!Directory.Exists(folder))
        {
          return -1;
        }
      }
      string filter = "*." + ZooCommon.ZooServiceSettings.PluginExtension;
      string[] plugin_files = Directory.GetFiles(folder, filter);

      int plugin_count = 0;
      for (int i = 0; i < plugin_files.Length; i++)
      {
        int loaded = LoadPlugin(plugin_files[i]);
        plugin_count += loaded;
      }
      return plugin_count;
    }

    public void UnloadAllPlugins()
    {
      lock (m_lock)
      {
        m_plugins.Clear();
      }
    }

    private bool IsDigitallySigned(string filename)
    {
      bool rc = false;
      if(!string.IsNullOrEmpty(filename))
      {
        switch (ValidateDigitalSignature.DigitalSignature.IsFileSignedByTelteRa(filename))
        {
          case ValidateDigitalSignature.DigitalSignature.ValidateDigitalSignatureReturnCodes.Valid:
            rc = true;
            break;
          case ValidateDigitalSignature.DigitalSignature.ValidateDigitalSignatureReturnCodes.CertificateRevoked:
            ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: Digital certificate has been revoked for \"{0}\".", filename));
            break;
          case ValidateDigitalSignature.DigitalSignature.ValidateDigitalSignatureReturnCodes.NotSigned:
            ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: Digital signature missing for \"{0}\".", filename));
            break;
          default:
            ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: Digital signature problem with \"{0}\".", filename));
            break;
        }
      }
      return rc;
    }

    private static bool g_haveAssemblyResolver = false;

    private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      if( args.Name.StartsWith("ZooPlugin", StringComparison.OrdinalIgnoreCase) )
      {
        return typeof(ZooPlugin.IZooPlugin).Assembly;
      }
      return null;
    }

    public int LoadPlugin(string filename)
    {
      if (!g_haveAssemblyResolver )
      {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        g_haveAssemblyResolver = true;
      }

      if (filename == null || filename.Length == 0 || !File.Exists(filename))
      {
        return 0;
      }

      // Check the digital signature before the assembly is loaded. The installer does this too, but we still
      // need to check here in case some hacker just drops files into the plugin folder
      bool digitally_signed = true;
#if !DEBUG
      digitally_signed = IsDigitallySigned(filename);
#endif
      if (!digitally_signed)
      {
        return 0;
      }

      int rc = 0;

      lock (m_lock)
      {
        try
        {
          Assembly dll = Assembly.LoadFrom(filename);
          if (null == dll)
          {
            return 0;
          }

          Type[] types = dll.GetTypes();
          if (types.Length == 0)
          {
            return 0;
          }
          
          foreach(Type t in types)
          {
            if (t.IsPublic && typeof(ZooPlugin.IZooPlugin).IsAssignableFrom(t))
            {
              ZooPlugin.IZooPlugin plugin = null;
              try
              {
                plugin = Activator.CreateInstance(t) as ZooPlugin.IZooPlugin;
                if (null == plugin)
                  continue;
              }
              catch
              {
                continue;
              }

              if( Exists(plugin.ZooPluginId()) )
              {
                ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: Plugin ID of \"{0}\" already in use.", filename));
                continue;
              }

              if( Exists(plugin.ProductTitle()) )
              {
                ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: Product title of \"{0}\" already in use.", filename));
                continue;
              }

              ZooPluginItem plugin_item = new ZooPluginItem(plugin, filename);
              if (plugin_item.IsValid())
              {
                m_plugins.Add(plugin_item);
                rc++;
              }
            }
          }
        }
        catch (System.Reflection.ReflectionTypeLoadException lex)
        {
          // Some plugins can be missing references that cause them to fail loading with
          // this exception.  We will skip those junk plugins.
          string msg = lex.Message;
          ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: \"{0}\": {1}", filename, msg));
        }
        catch (Exception ex)
        {
          string msg = ex.Message;
          ZooService.WriteEventLogWarning(string.Format("Zoo plugin load failed: \"{0}\": {1}", filename, msg));
        }
      }
      return rc;
    }
    #endregion

    #region Path and File Methods
    public List<ZooCommon.ZooPluginHeader> TryGetPluginHeaders()
    {
      if (m_plugins.Count == 0)
      {
        return null;
      }

      lock (m_lock)
      {
        List<ZooCommon.ZooPluginHeader> rc = new List<ZooCommon.ZooPluginHeader>();
        foreach (ZooPluginItem item in m_plugins)
        {
          if (item.IsValid())
          {
            ZooCommon.ZooPluginHeader plugin_header = new ZooCommon.ZooPluginHeader();
            plugin_header.ZooPluginId = item.ZooPluginId;
            plugin_header.ProductTitle = item.ProductTitle;
            plugin_header.PluginPath = item.Filename;
            plugin_header.ProductKeyTextMask = item.ProductKeyTextMask;
            plugin_header.IsReleased = true;
            {
              ZooPlugin.IZooPlugin3 plugin3 = item.Plugin as ZooPlugin.IZooPlugin3;
              if (plugin3 != null)
                plugin_header.IsReleased = plugin3.IsReleased;
            }
            rc.Add(plugin_header);
          }
        }
        return rc;
      }
    }

    public List<string> TryGetPluginTitles()
    {
      if (m_plugins.Count == 0)
      {
        return null;
      }

      lock (m_lock)
      {
        List<string> rc = new List<string>();
        foreach (ZooPluginItem item in m_plugins)
        {
          if (item.IsValid())
            rc.Add(item.ProductTitle);
        }
        return rc;
      }
    }

    public Dictionary<Guid, string> TryGetPluginTitleHash()
    {
      if (m_plugins.Count == 0)
      {
        return null;
      }

      lock (m_lock)
      {
        Dictionary<Guid, string> hash = new Dictionary<Guid, string>();

        foreach (ZooPluginItem item in m_plugins)
        {
          if (item.IsValid())
          {
            hash.Add(item.RhinoPluginId, item.ProductTitle);
          }
        }
        return hash;
      }
    }

    public bool Exists(Guid pluginId)
    {
      if (pluginId.Equals(System.Guid.Empty))
        return false;

      lock (m_lock)
      {
        foreach (ZooPluginItem item in m_plugins)
        {
          if (item.IsValid())
          {
            if (item.ZooPluginId.Equals(pluginId))
              return true;
          }
        }
      }
      return false;
    }

    public bool Exists(string product_title)
    {
      if (null == product_title || product_title.Length == 0)
      {
        return false;
      }

      lock (m_lock)
      {
        foreach (ZooPluginItem item in m_plugins)
        {
          if (item.IsValid())
          {
            if (item.Plugin.ProductTitle().Equals(product_title, StringComparison.OrdinalIgnoreCase))
              return true;
          }
        }
      }
      return false;
    }

    public ZooPlugin.IZooPlugin Find(Guid pluginId)
    {
      if (pluginId.Equals(System.Guid.Empty))
        return null;

      lock (m_lock)
      {
        foreach (ZooPluginItem item in m_plugins)
        {
          if (item.IsValid())
          {
            if (item.ZooPluginId.Equals(pluginId))
              return item.Plugin;
          }
        }
      }
      return null;
    }

    public ZooPlugin.IZooPlugin Find(string pluginStr)
    {
      if (String.IsNullOrEmpty(pluginStr))
        return null;

      Guid id;
      if (!Guid.TryParse(pluginStr, out id) || id.Equals(Guid.Empty))
        return null;
      return Find(id);
    }
    #endregion
  }
}
