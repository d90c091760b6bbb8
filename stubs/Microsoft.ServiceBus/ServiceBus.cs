/**
 * Stand-in for the Microsoft.ServiceBus relay client library, which no registry here serves.
 * The relay service is not rebuilt: the relay endpoint listens directly on this machine, at the
 * host:port of SERVICEBUS_RELAY_HOST (localhost:9350 when unset), over a plain NetTcpBinding.
 * The SAS key is not checked: there is no sign-in service here.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Microsoft.ServiceBus
{
    public enum ConnectivityMode
    {
        AutoDetect
    }

    public class ConnectivitySettings
    {
        public ConnectivityMode Mode { get; set; }
    }

    public static class ServiceBusEnvironment
    {
        public static ConnectivitySettings SystemConnectivity { get; } = new ConnectivitySettings();

        public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
        {
            string host = Environment.GetEnvironmentVariable("SERVICEBUS_RELAY_HOST");
            if (string.IsNullOrEmpty(host))
            {
                host = "localhost:9350";
            }
            return new Uri(string.Format("{0}://{1}/{2}/{3}", scheme, host, serviceNamespace, servicePath));
        }
    }

    public class TokenProvider
    {
        private TokenProvider()
        {
        }

        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string key)
        {
            return new TokenProvider();
        }
    }

    public class TransportClientEndpointBehavior : IEndpointBehavior
    {
        public TokenProvider TokenProvider { get; set; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    public class NetTcpRelayBinding : NetTcpBinding
    {
    }
}
