/*
 * Runs the ServerBus host as a Windows service. On start it sets process-wide TLS and
 * certificate-check settings, then copies the configured binding limits and endpoint onto a new
 * ServerBus before calling Initiliaze and Open. On stop it closes that same instance.
 */
using System;
using System.Net;
using System.ServiceProcess;
using ZENTAVIO.Azure.ServiceBusServer;

namespace ZENTAVIO.Azure.ServiceBus.WindowsService
{
    internal class ZENTAVIOAzureServiceBusService : ServiceBase
    {
        /// <summary>
        /// Assigned only in OnStart; OnStop relies on OnStart having set it.
        /// </summary>
        internal ServerBus serverBus;

        public ZENTAVIOAzureServiceBusService()
        {
            ServiceName = "ZENTAVIOAzureServiceBus";
        }

        /**
         * Applies the TLS settings, then sets up and opens the ServerBus host from the configuration
         */
        protected override void OnStart(string[] args)
        {
            // Enum.Parse accepts one name such as Tls12, or a comma-separated list such as "Tls11,
            // Tls12" that combines the flags. An unrecognised name throws, so the start fails. The
            // setting applies to the whole process.
            ServicePointManager.SecurityProtocol = (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), Configuration.TLSProtocols);
            if (!Configuration.StrictCertificateValidation)
            {
                // Accept certificates that have policy errors
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            serverBus = new ServerBus(Configuration.ServiceNamespace, Configuration.SasKey);
            serverBus.UriServicePath = Configuration.UriServicePath;
            serverBus.nettcpEndpoint = Configuration.NettcpEndpoint;
            serverBus.MaxBufferSize = Configuration.MaxBufferSize;
            serverBus.MaxBufferPoolSize = Configuration.MaxBufferPoolSize;
            serverBus.MaxReceivedMessageSize = Configuration.MaxReceivedMessageSize;
            serverBus.bindingTimeOut = Configuration.BindingTimeout;
            serverBus.Initiliaze();
            serverBus.Open();
        }

        /**
         * Closes the ServerBus host
         */
        protected override void OnStop()
        {
            serverBus.Close();
        }
    }
}
