/*
 * Wraps a client connection over a local named pipe to the service contract
 * ZooCommon.IZooAdminService, and turns any failure into AdminChannelException. Create builds the
 * binding, endpoint, factory and channel, then makes one Echo call so a dead service is found at
 * once. Each public call runs only while IsValid holds and forwards to the channel. If a call
 * fails, the instance disposes itself first and then rethrows, so one error leaves the object
 * unusable. Later calls then skip the service and return a fixed default.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace ZooAdmin
{  
#region class AdminChannelException
  /// <summary>
  /// Raised for every failure the channel reports. The message is copied from the underlying
  /// exception, which is not kept as the inner exception.
  /// </summary>
  class AdminChannelException : ApplicationException
  {
    public AdminChannelException ( ) : base ( )
    {     
    }   
    
    public AdminChannelException(string message) : base(message)
    {
    }

    public AdminChannelException(string message, Exception inner) : base(message, inner)
    {
    }

    protected AdminChannelException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
    }   
  }
#endregion // class AdminChannelException

#region class AdminChannel
  class AdminChannel : IDisposable
  {
    private ChannelFactory<ZooCommon.IZooAdminService> m_factory;
    private ZooCommon.IZooAdminService m_channel;
    private NetNamedPipeBinding m_binding;

    private EndpointAddress m_endpoint;

    private readonly object m_locker;
    private bool m_disposed;

    public AdminChannel ( )
    {
      m_locker = new object ( );
      m_disposed = false;
    }

    /// <summary>
    /// Gathers the unicast addresses of interfaces that are up, both IPv4 and IPv6. An address is
    /// kept only if its duplicate-detection state is Preferred and it is DNS eligible. It returns
    /// an empty array when nothing qualifies.
    /// </summary>
    internal static System.Net.IPAddress[] GetSystemIpAddresses()
    {
      List<IPAddress> addresses = new List<IPAddress>();

      var interfaces = NetworkInterface.GetAllNetworkInterfaces();
      foreach(var ni in interfaces)
      {
        if(ni.OperationalStatus == OperationalStatus.Up)
        {
          var ipProps = ni.GetIPProperties();
          foreach(var unicastInfo in ipProps.UnicastAddresses)
          {
            if(unicastInfo.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred
              && unicastInfo.IsDnsEligible)
              addresses.Add(unicastInfo.Address);
          }          
        }
      }

      return addresses.ToArray();
    }

    /// <summary>
    /// Either returns true or throws AdminChannelException. On failure it first logs a warning and
    /// disposes the partial state, so a failed instance stays invalid and needs a new AdminChannel
    /// to retry.
    /// </summary>
    public bool Create ( )
    {
      try
      {
        m_binding = new NetNamedPipeBinding ( );
        // WCF rejects incoming messages larger than this byte count, so a large license or plugin
        // list must fit within it.
        m_binding.MaxReceivedMessageSize = 20971520L;

        m_endpoint = new EndpointAddress ( "net.pipe://localhost/mcneel/zoo/5/admin/pipe" );

        m_factory = new ChannelFactory<ZooCommon.IZooAdminService> ( m_binding, m_endpoint );       
        m_channel = m_factory.CreateChannel ( );
        // WCF opens a channel lazily, so CreateChannel alone does not prove the pipe is reachable.
        // This round trip makes a missing service fail here, inside the try.
        m_channel.Echo ( "echo" );

        MainForm.WriteEventLog ( "ZooAdmin connected to ZooService.", System.Diagnostics.EventLogEntryType.Information, 0 );
        return true;
      }
      catch ( Exception ex )
      {
        MainForm.WriteEventLog ( "ZooAdmin unable to connect to ZooService. Make sure ZooService is running.", System.Diagnostics.EventLogEntryType.Warning, 0 );

        Dispose ( );
        ThrowCreationException ( ex );
      }

      return false;
    }

    /// <summary>
    /// Becomes false for good once Dispose has run, including the automatic dispose after any
    /// failed call.
    /// </summary>
    public bool IsValid ( )
    {
      if ( m_factory != null && m_channel != null && !m_disposed )
        return true;

      return false;
    }

    /// <summary>
    /// Returns null only when the channel is already invalid. A failing call disposes the channel
    /// and then throws, rather than returning null.
    /// </summary>
    public string Echo ( string message )
    {
      if ( IsValid ( ) )
      {
        try
        {
          return m_channel.Echo ( message );
        }
        catch ( System.Exception ex )
        {
          Dispose ( );
          HandleException ( ex );
        }
      }

      return null;
    }

    public List<ZooCommon.ZooLicense> GetLicenses ( )
    {
      if ( IsValid ( ) )
      {
        try
        {
          return m_channel.GetLicenses ( );
        }
        catch ( System.Exception ex )
        {
          Dispose ( );
          HandleException ( ex );
        }
      }

      return null;
    }

    /// <summary>
    /// The 0 here cannot be told apart from a real count of zero, so callers should check IsValid
    /// when that matters.
    /// </summary>
    public int GetLicenseCount ( )
    {
      if ( IsValid ( ) )
      {
        try
        {
          return m_channel.GetLicenseCount ( );
        }
        catch ( System.Exception ex )
        {
          Dispose ( );
          HandleException ( ex );
        }
      }

      return 0;
    }

    public ZooCommon.ZooLicenseCluster GetLicenseCluster ( Guid clusterId )
    {
      if(IsValid ( ))
      {
        try
        {
          return m_channel.GetLicenseCluster ( clusterId );
        }
        catch ( System.Exception ex )
        {
          Dispose ( );
          HandleException ( ex );
        }
      }

      return null;
    }

    public IReadOnlyCollection<ZooCommon.ZooLicenseCluster> GetLicenseClusters ( )
    {
      if(IsValid ( ))
      {
        try
        {
          return m_channel.GetLicenseClusters ( );
        }
        catch ( System.Exception ex )
        {
          Dispose ( );
          HandleException ( ex );
        }
      }

      return null;
    }

    public List<ZooCommon.ZooPluginHeader> GetPlugins ( )
    {
      if(IsValid ( ))
      {
        try
        {
          return m_channel.GetPlugins ( );
        }
        catch ( System.Exception ex )
        {
          Dispose ( );
          HandleException ( ex );
        }
      }

      return null;
    }

    public List<ZooCommon.ZooLicenseCluster> AddLicense(ZooCommon.ZooPluginHeader header, string productKey, string registeredOwner, string registeredOrganization, List<string> clusterSerialNumbers)
    {
      if(IsValid())
      {
        try
        {
          return m_channel.AddLicense(header, productKey, registeredOwner, registeredOrganization, clusterSerialNumbers);
        }
        catch(System.Exception ex)
        {
          Dispose();
          HandleException(ex);
        }
      }

      return null;
    }

    /// <summary>
    /// -1 signals an invalid channel, kept apart from any count the service returns.
    /// </summary>
    public int DeleteLicense(ZooCommon.ZooLicenseHeader header)
    {
      if(IsValid())
      {
        try
        {
          return m_channel.DeleteLicense(header);
        }
        catch(System.Exception ex)
        {
          Dispose();
          HandleException(ex);
        }
      }

      return -1;
    }

    /// <summary>
    /// Calls the service's forced recovery for the given license header.
    /// </summary>
    public bool RecoverLicense(ZooCommon.ZooLicenseHeader header)
    {
      if(IsValid())
      {
        try
        {
          return m_channel.ForceRecoverLicense(header);
        }
        catch(System.Exception ex)
        {
          Dispose();
          HandleException(ex);
        }
      }

      return false;
    }

    public ZooCommon.ZooServiceConfig GetServiceConfig()
    {
      if(IsValid())
      {
        try
        {
          return m_channel.GetServiceConfig();
        }
        catch(System.Exception ex)
        {
          Dispose();
          HandleException(ex);
        }
      }

      return null;
    }

    public bool SetServiceConfig(ZooCommon.ZooServiceConfig config)
    {
      if(IsValid())
      {
        try
        {
          return m_channel.SetServiceConfig(config);
        }
        catch(System.Exception ex)
        {
          Dispose();
          HandleException(ex);
        }
      }

      return false;
    }

    public TelteRaUpdateClient.ProductUpdateStatus GetUpdateStatus()
    {
      if(IsValid())
      {
        try
        {
          return m_channel.GetUpdateStatus();
        }
        catch(Exception ex)
        {
          Dispose();
          HandleException(ex);
        }
      }
      
      return null;
    }

#region IDisposable methods
    public void Dispose ( )
    {
      Dispose ( true );
      GC.SuppressFinalize ( this );
    }

    /// <summary>
    /// With disposing false nothing is released. The channel and factory are aborted, not closed,
    /// so teardown does not wait on the pipe. Abort also works when the channel is already faulted,
    /// which it is when a call has just failed.
    /// </summary>
    public void Dispose ( bool disposing )
    {
      if ( !m_disposed )
      {
        if ( disposing )
        {
          lock ( m_locker )
          {
            if ( m_channel != null )
            {
              ( ( IClientChannel ) m_channel ).Abort ( );
              m_channel = null;
            }

            if ( m_factory != null )
            {
              m_factory.Abort ( );
              m_factory = null;
            }

            m_endpoint = null;
            m_binding = null;
          }

          // Once set, every public call and IsValid treat the instance as unusable, and a second
          // Dispose does nothing.
          m_disposed = true;
        }
      }
    }

    public bool IsDisposed ( )
    {
      return m_disposed;
    }
#endregion // IDisposable methods 
   
    /// <summary>
    /// Every branch throws, so callers never go on after it. FaultException derives from
    /// CommunicationException, so it must be tested first or the communication branch would catch
    /// it. A null exception falls through without throwing.
    /// </summary>
    private void HandleException ( Exception ex )
    {
      if ( ex != null )
      {
        FaultException f_exception = ex as FaultException;
        if ( f_exception != null )
        {
          ThrowFaultException ( f_exception );
          return;
        }

        CommunicationException c_exception = ex as CommunicationException;
        if ( c_exception != null )
        {
          ThrowCommunicationException ( c_exception );
          return;
        }

        TimeoutException t_exception = ex as TimeoutException;
        if ( t_exception != null )
        {
          ThrowTimeoutException ( t_exception );
          return;
        }

        // Anything that is not a fault, communication or timeout error lands here, for example a
        // contract error raised on the client side.
        ThrowGeneralException(ex);
      }
    }

    private void ThrowCreationException ( Exception ex )
    {
      throw new AdminChannelException ( ex.Message );
    }

    private void ThrowFaultException(FaultException ex)
    {
      throw new AdminChannelException(ex.Message);
    }

    private void ThrowCommunicationException(CommunicationException ex)
    {
      throw new AdminChannelException(ex.Message);
    }

    private void ThrowTimeoutException(TimeoutException ex)
    {
      throw new AdminChannelException(ex.Message);
    }

    private void ThrowGeneralException ( Exception ex )
    {
      throw new AdminChannelException ( ex.Message );
    }
  }
#endregion class AdminChannel
}
