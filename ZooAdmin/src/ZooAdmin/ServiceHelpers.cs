/*
 * Static helpers that check, start and stop the Windows service named by
 * ZooServiceSettings.ServiceName through ServiceController. Start and stop wait up to 30 seconds
 * for the target state and report failures through the errorMessage ref parameter. CoreDebug makes
 * the running check succeed without querying the service.
 */
using System;
using ZooCommon;
using System.ServiceProcess;


namespace ZooAdmin
{
  class ServiceHelpers
  {
    public static bool CoreDebug { get; set; }

    static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// With CoreDebug set, reports running without touching the service; any exception, such as one
    /// from a service that is not installed, yields false.
    /// </summary>
    public static bool IsServiceRunning()
    {
      try
      {
        if (CoreDebug)
          return true;
        using (var sc = new ServiceController(ZooServiceSettings.ServiceName))
        {
          if (sc.Status == ServiceControllerStatus.Running)
            return true;
        }
      }
      catch { }
      return false;
    }

    /// <summary>
    /// Returns false without touching errorMessage when the service is already running; returns
    /// true only after it reaches Running.
    /// </summary>
    public static bool StartService(ref string errorMessage)
    {
      try
      {
        using (var sc = new ServiceController(ZooServiceSettings.ServiceName))
        {
          if (sc.Status != ServiceControllerStatus.Running )
          {
            sc.Start();
            // A service that does not reach Running within the timeout gives an error message.
            sc.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        errorMessage = ex.Message;
      }
      return false;
    }

    public static bool StopService(ref string errorMessage)
    {
      try
      {
        using (var sc = new ServiceController(ZooServiceSettings.ServiceName))
        {
          // Does nothing and returns false unless the service is Running; waits up to the timeout
          // for Stopped.
          if (sc.Status == ServiceControllerStatus.Running)
          {
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        errorMessage = ex.Message;
      }
      return false;
    }
  }
}
