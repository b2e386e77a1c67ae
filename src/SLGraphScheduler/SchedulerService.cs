using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Threading;

namespace SLGraphScheduler
{
  public class SchedulerService : ServiceBase
  {
    private ServiceHost serviceHost;
    private SLGraphScheduler scheduler;
    private IContainer components = null;

    public SchedulerService()
    {
      InitializeComponent();
    }

    /// <summary>
    /// On Windows, asks the Service Control Manager for up to two more minutes (120000 ms) of start
    /// time. The WCF host opens on a background thread so OnStart returns without waiting. A failure
    /// there is only traced and the service keeps running without endpoints.
    /// </summary>
    protected override void OnStart(string[] args)
    {
      try
      {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
          RequestAdditionalTime(120000);

        Trace.WriteLine("SchedulerService::OnStart in");

        scheduler = new SLGraphScheduler();
        Trace.WriteLine("SchedulerService::OnStart new SLGraphScheduler()");
        Trace.WriteLine(string.Format("SchedulerService::OnStart sync context = {0}",
            System.Threading.SynchronizationContext.Current != null ? System.Threading.SynchronizationContext.Current.ToString() : "-1"));

        // Для отладки сервера нужно запускаь Visual с правами Администратора!!
        Thread initThread = new Thread(new ThreadStart(() =>
          {
            try
            {
              Uri[] baseUri = new Uri[] { new Uri("http://localhost:8732/SLGraphScheduler"), };

              // Hosts one existing scheduler object, so every client call reaches the same
              // instance.
              serviceHost = new ServiceHost(scheduler, baseUri);
              Trace.WriteLine(string.Format("SchedulerService::OnStart::initThread sync context = {0}",
                System.Threading.SynchronizationContext.Current != null ? System.Threading.SynchronizationContext.Current.ToString() : "-1"));
              Trace.WriteLine(string.Format("SchedulerService::OnStart::initThread new ServiceHost({0}, {1})", scheduler, baseUri[0]));

              // On Windows, binding names refer to sections in the application's configuration
              // file; if a section is missing the constructor throws, and the catch below only
              // traces it. Mono builds no binding from a section and its client cannot call
              // net.pipe, so elsewhere only the HTTP endpoint is added, built as App.config gives it.
              bool onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
              if (onWindows)
              {
                NetNamedPipeBinding binding = new NetNamedPipeBinding("Scheduler_NamedPipeBinding");
                serviceHost.AddServiceEndpoint(typeof(ISLGraphScheduler), binding, "net.pipe://localhost/SLGraphScheduler/");
                Trace.WriteLine("SchedulerService::OnStart::initThread NetNamedPipe endpoint added");
              }
              WSHttpBinding wshttpBinding = onWindows ? new WSHttpBinding("Scheduler_HttpBinding") : new WSHttpBinding(SecurityMode.None);
              serviceHost.AddServiceEndpoint(typeof(ISLGraphScheduler), wshttpBinding, "http://localhost:8732/SLGraphScheduler");
              Trace.WriteLine("SchedulerService::OnStart::initThread WSHttp endpoint added");

              serviceHost.Open();
              Trace.WriteLine("SchedulerService::OnStart::initThread serviceHost opened");
            }
            catch (Exception ex)
            {
              Trace.WriteLine("SchedulerService::OnStart::initThread exception: " + ex.Message);
            }
          }));
        initThread.IsBackground = true;
        initThread.Name = "ServiceHostInitThread";
        initThread.Start();

        Trace.WriteLine("SchedulerService::OnStart out");
      }
      catch (Exception exc)
      {
        Trace.WriteLine(string.Format("SchedulerService::OnStart exception: {0}", exc.Message));
      }
    }

    /// <summary>
    /// Closes the host before stopping the scheduler so new client requests are refused first.
    /// </summary>
    protected override void OnStop()
    {
      try
      {
        // The host is null when its setup failed or has not yet created it.
        if (serviceHost != null) serviceHost.Close();
        serviceHost = null;

        if (scheduler != null) scheduler.Stop();
        scheduler = null;
      }
      catch
      {
      }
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
      this.ServiceName = "SLGraphScheduler";
    }
  }
}
