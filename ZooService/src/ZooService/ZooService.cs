/*
 * Runs the licensing service. On start it fills the license and plugin tables, logs their
 * contents, then opens three WCF hosts in order: a SOAP client endpoint over HTTP, an admin
 * endpoint over a local named pipe, and a web endpoint at the HTTP root. It then starts a timer
 * that registers the product with an update service. On stop it closes the hosts and the timer,
 * then empties the plugin and license tables. Static helpers write to the Windows event log under
 * the configured source, and each Write wrapper swallows its own errors so that logging does not
 * throw into its caller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using TelteRaUpdateClient;

namespace ZooService
{
  public class ZooService : ServiceBase
  {
    /// <summary>
    /// Set by the constructor, so it points at the most recently constructed instance.
    /// </summary>
    public static ZooService TheZooService = null;
    private ServiceHost m_client_host;
    private ServiceHost m_admin_host;
    private System.ServiceModel.Web.WebServiceHost m_web_host;
    private System.Timers.Timer m_check_for_update_timer;
    private System.ComponentModel.IContainer components = null;
    private EventLog eventLogZoo;
    /// <summary>
    /// Holds "localhost" until BindEndpoints replaces it with the configured listen address. The
    /// endpoint URIs, IsBoundToLocalhost and the update client all read it.
    /// </summary>
    private string m_HostName = "localhost";
    /// <summary>
    /// Cached for the process once UserId has read or created it; Guid.Empty means not loaded yet.
    /// </summary>
    private static Guid _user_id = Guid.Empty;

    public ZooService()
    {
      InitializeComponent();

      string eventLogName = ZooCommon.ZooServiceSettings.EventLogName;
      string eventLogSource = ZooCommon.ZooServiceSettings.ServiceEventLogSource;
      // The source is registered under the log name only the first time; later constructions reuse
      // the existing registration.
      if (!EventLog.SourceExists(eventLogSource))
      {
        EventLog.CreateEventSource(eventLogSource, eventLogName);
      }
      eventLogZoo.Source = eventLogSource;
      eventLogZoo.Log = eventLogName;
      try
      {
        eventLogZoo.MaximumKilobytes = 1024; // 1MB
      }
      catch (NotSupportedException)
      {
        // Mono's event log has no size limit to set.
      }

      TheZooService = this;
    }

    public void DebugStart()
    {
      // OnStart does not read its arguments, so null is passed.
      OnStart(null);
    }

    public void DebugStop()
    {
      OnStop();
    }

    private bool IsBoundToLocalhost
    {
      get
      {
        // Comparison ignores case, so "LOCALHOST" also counts as bound to localhost.
        if (string.Compare(m_HostName, "localhost", StringComparison.InvariantCultureIgnoreCase) == 0)
          return true;
        return false;
      }
    }

    /// <summary>
    /// Each stage logs and rethrows on failure, so the first error aborts the rest. Hosts opened by
    /// earlier stages stay open. Each host is closed before it is replaced, so a later call rebinds
    /// without leaving the old listener running.
    /// </summary>
    internal void BindEndpoints()
    {
      // Get local host name
      string hostname = ZooCommon.ZooServiceSettings.HostName;
      if(string.IsNullOrEmpty(hostname))
      {
        WriteEventLogError("Failed to lookup local host name.");
        throw new Exception("Unable to start Zoo Service");
      }
      WriteEventLogInformation(string.Format("Zoo Server Hostname: {0}", hostname));

      ZooCommon.ZooServiceConfig config = ZooCommon.ZooServiceConfig.TheServiceConfig;
      config.Read(ZooCommon.ZooServiceSettings.ConfigFile);
      // Replaces the default host name with the configured address, which every later URI and
      // binding choice depends on.
      m_HostName = config.ListenOnIpAddress;

      if (m_HostName.Contains(":"))
        m_HostName = string.Format("[{0}]", m_HostName);

      // Create client endpoint
      try
      {
        if (null != m_client_host)
          m_client_host.Close();

        Uri baseAddress = new Uri(string.Format("http://{0}:80/mcneel/zoo/5/client", m_HostName));
        m_client_host = new ServiceHost(typeof(ZooClientService), baseAddress);
        WriteEventLogInformation(string.Format("Listening on host: {0}", m_HostName));
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to create Zoo client service.");
        throw;
      }

      try
      {
        BasicHttpBinding b = new BasicHttpBinding();
        // With a specific address, Exact makes requests match only that host name. Localhost keeps
        // the binding's default wildcard matching.
        if (!IsBoundToLocalhost)
        {
          b.HostNameComparisonMode = HostNameComparisonMode.Exact;
        }
        m_client_host.AddServiceEndpoint(typeof(ZooCommon.IZooClientService), b, "basic");
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to add Zoo client service endpoint.");
        throw;
      }

      try
      {
        // Exception details are sent in faults only to clients of the admin host; workstations
        // get the faults thrown on purpose and no server internals.
        ServiceDebugBehavior stp = m_client_host.Description.Behaviors.Find<ServiceDebugBehavior>();
        // A debug behavior may already come from configuration, so the flag is forced off in both
        // branches rather than only when one is created.
        if (stp == null)
        {
          stp = new ServiceDebugBehavior();
          stp.IncludeExceptionDetailInFaults = false;
          m_client_host.Description.Behaviors.Add(stp);
        }
        else
        {
          stp.IncludeExceptionDetailInFaults = false;
        }
        m_client_host.Description.Behaviors.Add(new ZooClientFaultBehavior());
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to add Zoo client service debug behavior.");
        throw;
      }

      try
      {
        m_client_host.Open();
      }
      catch (AddressAlreadyInUseException ex)
      {
        WriteEventLogException(ex, "Address already in use by another process.\r\nRun 'netstat -o -n -a' from a command line to find conflicting the process ID, then look in task manager to find the name of that process.");
        throw;
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Error opening m_client_host");
        throw;
      }

      // Create admin endpoint

      try
      {
        if (null != m_admin_host)
          m_admin_host.Close();
        // The named-pipe address is reachable only from the local machine, whatever address the
        // HTTP hosts listen on.
        Uri baseAddressAdmin = new Uri("net.pipe://localhost/mcneel/zoo/5/admin");
        m_admin_host = new ServiceHost(typeof(ZooAdminService), baseAddressAdmin);
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to create Zoo Admin Service.");
        throw;
      }

      try
      {
        var b = new NetNamedPipeBinding();
        if (!IsBoundToLocalhost)
        {
          b.HostNameComparisonMode = HostNameComparisonMode.Exact;
        }
        m_admin_host.AddServiceEndpoint(typeof(ZooCommon.IZooAdminService), b, "pipe");
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to add Zoo Admin Service endpoint.");
        throw;
      }

      try
      {
        ServiceDebugBehavior stp = m_admin_host.Description.Behaviors.Find<ServiceDebugBehavior>();
        if (stp == null)
        {
          stp = new ServiceDebugBehavior();
          // Admin clients receive full exception details in faults, the opposite of the client
          // host.
          stp.IncludeExceptionDetailInFaults = true;
          m_admin_host.Description.Behaviors.Add(stp);
        }
        else
        {
          stp.IncludeExceptionDetailInFaults = true;
        }
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to add Zoo client service debug behavior.");
        throw;
      }

      try
      {
        m_admin_host.Open();
      }
      catch(Exception ex)
      {
        WriteEventLogException(ex, "Failed to open Zoo Admin Service.");
        throw;
      }

      // Web service endpoint
      string web_nav_string = string.Format("http://{0}:80/", m_HostName);

      Uri baseAddressWeb = new Uri(web_nav_string);

      try
      {
        if (null != m_web_host)
          m_web_host.Close();
        m_web_host = new System.ServiceModel.Web.WebServiceHost(typeof(ZooWebService), baseAddressWeb);
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to create Zoo Web Service.");
        throw;
      }

      try
      {
        var b = new WebHttpBinding();
        if (!IsBoundToLocalhost)
        {
          b.HostNameComparisonMode = HostNameComparisonMode.Exact;
        }
        // An empty relative address puts the endpoint at the base address itself. WebHttpBehavior
        // maps the contract's operations to plain HTTP requests instead of SOAP messages.
        ServiceEndpoint ep = m_web_host.AddServiceEndpoint(typeof(IZooWebService), b, "");
        ep.Behaviors.Add(new WebHttpBehavior());
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to add Zoo Web Service endpoint.");
        throw;
      }

      try
      {
        ServiceDebugBehavior stp = m_web_host.Description.Behaviors.Find<ServiceDebugBehavior>();
        if (stp == null)
        {
          stp = new ServiceDebugBehavior();
          // Turning the help page off means the web host serves only the contract's own operations
          // at its root.
          stp.HttpHelpPageEnabled = false;
          m_web_host.Description.Behaviors.Add(stp);
        }
        else
        {
          stp.HttpHelpPageEnabled = false;
        }
      }
      catch (Exception ex)
      {
        WriteEventLogException(ex, "Failed to add Zoo Web Service debug behavior.");
        throw;
      }

      try
      {
        m_web_host.Open();
      }
      catch(Exception ex)
      {
        WriteEventLogException(ex, "Failed to open Zoo Web Service.");
        throw;
      }
    }

    protected override void OnStart(string[] args)
    {
      string productTitle = ZooCommon.ZooServiceSettings.AppTitle;
      string productVersion = ZooCommon.ZooServiceSettings.AssemblyVersion;

      WriteEventLogInformation(string.Format("{0} ({1}) Service Starting...", productTitle, productVersion));

      // Initialize tables for licensing and plugins
      var license_table = ZooLicenseTable.TheLicenseTable;
      license_table.Initialize();

      var plugin_table = ZooPluginTable.ThePluginTable;
      // Both tables are filled before the summaries and before any endpoint opens, so the first
      // request already sees loaded licenses and plugins. The license summary also needs plugin
      // titles.
      plugin_table.Initialize();

      WriteEventLogLicenseTableSummary();
      WriteEventLogPluginTableSummary();

      // Create endpoints
      BindEndpoints();

      try
      {
        m_check_for_update_timer = new System.Timers.Timer();
        // The first registration attempt happens 15 minutes after start. The Elapsed handler then
        // stretches the interval to a day.
        m_check_for_update_timer.Interval = 900000; // 15 minutes
        m_check_for_update_timer.Elapsed += new System.Timers.ElapsedEventHandler(m_check_for_update_timer_Elapsed);
        m_check_for_update_timer.Start();
      }
      catch (Exception e)
      {
        WriteEventLogException(e, "Initializing check for updates timer");
      }

      WriteEventLogInformation(string.Format("{0} ({1}) Service Started.", productTitle, productVersion));
    }

    /// <summary>
    /// Occurs when the update check timer has elapsed. Registers this product
    /// with the update service, then switches the timer to a daily interval.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    void m_check_for_update_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      try
      {
        // The interval is changed before the registration call, so even when registration throws,
        // later ticks come daily. Setting Interval on a running timer restarts its countdown.
        m_check_for_update_timer.Interval = 24 * 60 * 60 * 1000; // every 24 hrs after this
        using (ClientChannel cli = new ClientChannel())
        {
          // Uses the listen address chosen in BindEndpoints, or "localhost" if binding never
          // replaced it.
          cli.Create(m_HostName);
          cli.RegisterProduct(CallerId.ForCurrentUser(), Program.AssemblyGuid, Program.AssemblyVersion, Platform.Windows, Edition.CSeriesForWindows, new System.Globalization.CultureInfo("en-US"), StabilityLevel.Release);
        }
      }
      catch (Exception ec)
      {
        WriteEventLogException(ec, "McNeelUpdate.RegisterProduct failed");
      }
    }

    /// <summary>
    /// The hosts close first so no request can reach the tables while they are being emptied. The
    /// tables are then torn down in the reverse of their start order.
    /// </summary>
    protected override void OnStop()
    {
      if (null != m_client_host)
      {
        m_client_host.Close();
        m_client_host = null;
      }

      if (null != m_admin_host)
      {
        m_admin_host.Close();
        m_admin_host = null;
      }

      if (null != m_web_host)
      {
        m_web_host.Close();
        m_web_host = null;
      }

      if (null != m_check_for_update_timer)
      {
        m_check_for_update_timer.Dispose();
        m_check_for_update_timer = null;
      }

      var plugin_table = ZooPluginTable.ThePluginTable;
      plugin_table.Uninitialize();

      var license_table = ZooLicenseTable.TheLicenseTable;
      license_table.Uninitialize();

      WriteEventLogInformation(string.Format("{0} ({1}) Service Stopped.", ZooCommon.ZooServiceSettings.AppTitle, ZooCommon.ZooServiceSettings.AssemblyVersion));
    }

    /// <summary>
    /// License counts are keyed by plugin GUID and labelled with titles from the plugin table where
    /// a matching RhinoPluginId exists. For example, counts {X: 3} with X titled "Foo" log "\tFoo =
    /// 3", while an unknown key logs its GUID text.
    /// </summary>
    public static void WriteEventLogLicenseTableSummary()
    {
      StringBuilder sb = new StringBuilder("Zoo Licenses:\n");
      var license_counts = ZooLicenseTable.TheLicenseTable.GetLicenseCounts();
      if (license_counts == null)
      {
        sb.Append("\tNo Licenses");
        WriteEventLogInformation(sb.ToString());
        return;
      }

      // Null when no plugins are loaded, in which case every license is listed by GUID.
      Dictionary<Guid, string> title_hash = ZooPluginTable.ThePluginTable.TryGetPluginTitleHash();
      if (title_hash == null)
      {
        foreach (KeyValuePair<Guid, int> pair in license_counts)
        {
          sb.AppendFormat("\t{0} = {1}\n", pair.Key.ToString(), pair.Value.ToString());
        }
      }
      else
      {
        foreach (KeyValuePair<Guid, int> pair in license_counts)
        {
          string title = "";
          if (title_hash.TryGetValue(pair.Key, out title))
          {
            sb.AppendFormat("\t{0} = {1}\n", title, pair.Value.ToString());
          }
          else
          {
            sb.AppendFormat("\t{0} = {1}\n", pair.Key.ToString(), pair.Value.ToString());
          }
        }
      }
      WriteEventLogInformation(sb.ToString());
    }

    public static void WriteEventLogPluginTableSummary()
    {
      StringBuilder sb = new StringBuilder("Zoo Plugins:\n");
      // Null when the plugin table is empty, which logs "No Plugins" instead of an empty list.
      var titles = ZooPluginTable.ThePluginTable.TryGetPluginTitles();
      if (titles == null)
      {
        sb.Append("\tNo Plugins");
      }
      else
      {
        for (int i = 0; i < titles.Count; i++)
        {
          sb.AppendFormat("\t{0}\n", titles[i]);
        }
      }
      WriteEventLogInformation(sb.ToString());
    }

    /// <summary>
    /// Log a clear event about the client failing certificate check and failed to connect to Zoo.
    /// </summary>
    /// <param name="user"></param>
    public static void WriteUnauthorizedClientWarning(ZooCommon.ZooLicenseUser user)
    {
      // A null user makes the property access throw, and the catch drops the warning instead of
      // failing the caller.
      try
      {
        string message = string.Format("Unauthorized access attempted by host: \"{0}\", user: \"{1}\".", user.HostName, user.UserName);
        WriteEventLogWarning(message);
      }
      catch { }
    }

    public static void WriteEventLogTransaction(ZooUsageItem usage)
    {
      WriteEventLogTransaction(usage, EventLogEntryType.Information);
    }

    /// <summary>
    /// Reads the "uid" string under the current user's registry key, creating the key if it is
    /// missing. When the value is absent, blank or not a GUID, a new GUID is generated and written
    /// back, so the same ID is reused on later runs.
    /// </summary>
    private static Guid UserId
    {
      get
      {
        if (_user_id == Guid.Empty)
        {
          using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\McNeel"))
          {
            if (key != null)
            {
              string str = key.GetValue("uid") as string;

              if (!string.IsNullOrWhiteSpace(str))
              {
                // A failed parse leaves _user_id as Guid.Empty, which sends control into the
                // branch below to generate a fresh ID.
                Guid.TryParse(str, out _user_id);
              }

              if (_user_id == Guid.Empty)
              {
                _user_id = Guid.NewGuid();
                key.SetValue("uid", _user_id.ToString());
              }
            }
          }
        }

        return _user_id;
      }
    }

    public static void WriteEventLogTransaction(ZooUsageItem usage, EventLogEntryType type)
    {
      if (usage == null)
      {
        return;
      }

      // Only Error and Warning are mapped to their own writers; every other entry type, including
      // the audit types, is logged as Information.
      switch (type)
      {
        case EventLogEntryType.Error:
          // The usage item's event type becomes the entry's event ID, so entries can be filtered
          // by kind in the event viewer.
          WriteEventLogError(usage.ToEventLogString(), (int)usage.EventType);
          break;
        case EventLogEntryType.Warning:
          WriteEventLogWarning(usage.ToEventLogString(), (int)usage.EventType);
          break;
        default:
          WriteEventLogInformation(usage.ToEventLogString(), (int)usage.EventType);
          break;
      }
    }

    /// <summary>
    /// The Information, Warning and Error wrappers differ only in entry type and event ID. The
    /// overloads without an ID use 0.
    /// </summary>
    public static void WriteEventLogInformation(string message)
    {
      try
      {
        WriteEventLog(message, EventLogEntryType.Information, 0);
      }
      catch { }
    }
    public static void WriteEventLogInformation(string message, int eventId)
    {
      try
      {
        WriteEventLog(message, EventLogEntryType.Information, eventId);
      }
      catch { }
    }

    public static void WriteEventLogWarning(string message)
    {
      try
      {
        WriteEventLog(message, EventLogEntryType.Warning, 0);
      }
      catch { }
    }
    public static void WriteEventLogWarning(string message, int eventId)
    {
      try
      {
        WriteEventLog(message, EventLogEntryType.Warning, eventId);
      }
      catch { }
    }

    public static void WriteEventLogError(string message)
    {
      try
      {
        WriteEventLog(message, EventLogEntryType.Error, 0);
      }
      catch { }
    }
    public static void WriteEventLogError(string message, int eventId)
    {
      try
      {
        WriteEventLog(message, EventLogEntryType.Error, eventId);
      }
      catch { }
    }

    public static void WriteEventLogException(Exception ex)
    {
      WriteEventLogException(ex, null);
    }
    /// <summary>
    /// The exception is first reported to the crash-reporting client, then written to the event
    /// log. Each step has its own try, so a failure in the first never stops the second.
    /// </summary>
    public static void WriteEventLogException(Exception ex, string description)
    {
      // Report to Raygun
      try
      {
        Mindscape.Raygun4Net.RaygunClient client = new Mindscape.Raygun4Net.RaygunClient("YOUR_RAYGUN_API_KEY");
        client.ApplicationVersion = typeof(ZooService).Assembly.GetName().Version.ToString();
        // The first exception reported reads or creates the registry user ID.
        client.User = UserId.ToString();
        client.Send(ex);
      }
      catch
      { }

      try
      {
        StringBuilder sb = new StringBuilder();

        sb.Append("EXCEPTION:\r\n");
        // A null description appends nothing, leaving only the line break after the header.
        sb.Append(description).Append("\r\n");

        Exception e2 = ex;
        // Walks the whole inner-exception chain. An exception with one inner exception gives two
        // message-and-stack blocks with a separator between them.
        while (e2 != null)
        {
          sb.Append(e2.Message).Append("\r\n");
          sb.Append(e2.StackTrace).Append("\r\n");

          e2 = e2.InnerException;
          if (e2 != null)
            sb.Append("--------------------\r\nInner Exception:\r\n--------------------\r\n");
        }

        // Goes through WriteEventLogError, so the entry is logged as an Error with event ID 0.
        WriteEventLogError(sb.ToString());
      }
      catch
      {
      }
    }

    public static void WriteEventLog(string message, EventLogEntryType type, int eventID)
    {
      try
      {
        string EventLogSource = ZooCommon.ZooServiceSettings.ServiceEventLogSource;
        // The static WriteEntry call uses only the source name, so the entry lands in whichever
        // log that source was registered to in the constructor, not through the eventLogZoo
        // instance.
        EventLog.WriteEntry(EventLogSource, message, type, eventID);
      }
      catch { }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.eventLogZoo = new EventLog();
      ((ISupportInitialize)(this.eventLogZoo)).BeginInit();
      
      this.ServiceName = ZooCommon.ZooServiceSettings.ServiceName;
      
      ((ISupportInitialize)(this.eventLogZoo)).EndInit();
    }
  }
}
