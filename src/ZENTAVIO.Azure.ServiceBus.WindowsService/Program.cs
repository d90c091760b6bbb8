using System.ServiceProcess;

namespace ZENTAVIO.Azure.ServiceBus.WindowsService
{
    internal static class Program
    {
        /**
         * Entry point: runs the service under the service manager
         */
        private static void Main()
        {
            ServiceBase.Run(new ZENTAVIOAzureServiceBusService());
        }
    }
}
