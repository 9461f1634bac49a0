// Stand-in for the Azure role host: starts the worker role as Azure would
namespace WorkerHost
{
    using AzureZenonArchiveWorker;
    using System;
    using System.Diagnostics;

    public static class Program
    {
        public static void Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            var workerRole = new WorkerRole();
            Console.CancelKeyPress += (sender, e) => workerRole.OnStop();
            if (workerRole.OnStart())
            {
                // Program ends when Run returns, where Azure would recycle the role.
                workerRole.Run();
            }
        }
    }
}
