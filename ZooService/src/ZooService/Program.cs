/*
 * Starts the program as a Windows service through the service controller. With a debugger attached
 * and a first argument of /coredebug (any case), it instead builds the service and runs its start
 * path in this process. It also exposes the assembly version and GUID, which the service's update
 * check sends when registering the product.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZooService
{
  static class Program
  {
    public static Version  AssemblyVersion
    {
      get
      {
        return Assembly.GetExecutingAssembly().GetName().Version;
      }
    }

    public static Guid AssemblyGuid
    {
      get
      {
        var attr = typeof(Program).Assembly.GetCustomAttributes(typeof(GuidAttribute), true);
        // The assembly must carry a GuidAttribute; with none the array is empty and indexing it
        // throws.
        var guidAttribute = (GuidAttribute)attr[0];
        return new Guid(guidAttribute.Value);
      }
    }


    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main(string[] args)
    {
      if (System.Diagnostics.Debugger.IsAttached && args.Length > 0 && args[0].ToLower().Equals("/coredebug"))
      {
        try
        {
          ZooService zoo_service = new ZooService();
          zoo_service.DebugStart();
          // DebugStart returns once the hosts are open, and they serve requests on their own
          // threads, so the main thread is parked forever to keep the process alive.
          System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
        catch (Exception)
        {
        }
      }
      else
      {
        ServiceBase[] ServicesToRun;
        ServicesToRun = new ServiceBase[]
        {
          new ZooService()
        };
        ServiceBase.Run(ServicesToRun);
      }
    }
  }
}
