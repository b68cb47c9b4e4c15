/*
 * Entry point: hands a single WindowsSvc instance to the Windows service control manager and runs
 * it.
 */
using System.ServiceProcess;

namespace Jallero.HandySafe.WP7CommSvc
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] servicesToRun; // Windows Services
            servicesToRun = new ServiceBase[] {
                new WindowsSvc()
            };
            ServiceBase.Run(servicesToRun);
        }
    }
}
