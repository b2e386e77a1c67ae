using System.ServiceProcess;

namespace SLGraphScheduler
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main()
    {
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[] 
      { 
        new SchedulerService() 
      };
      // Blocks, handing control to the Service Control Manager until the service stops.
      ServiceBase.Run(ServicesToRun);

    }
  }
}
