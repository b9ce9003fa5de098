using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace elriDor
{
    static class Program
    {
        /// <summary>
        /// Runs SOExec as a Windows service. With --console the same service is started inside
        /// this process (as under Mono, where mono-service would make Mono's folder the
        /// executable's) and runs until the process is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            SOExecService service = new SOExecService();
            if (args.Contains("--console"))
            {
                service.StartInProcess(args);
                Thread.Sleep(Timeout.Infinite);
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
