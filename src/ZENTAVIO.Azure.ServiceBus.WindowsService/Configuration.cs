/*
 * Reads service settings from the application's appSettings section and exposes each one as a
 * static property that caches it after the first lookup. Each getter checks its backing field for
 * an unset value (null or empty string, zero, or false) and reads and converts the setting only
 * then, so later calls return the stored value. Numeric settings replace a configured zero with a
 * fallback. When the TLS setting is blank, its getter resets the process-wide ServicePointManager
 * protocol before choosing a protocol name.
 */
using System.Configuration;
using System.Net;

namespace ZENTAVIO.Azure.ServiceBus.WindowsService
{
    internal static class Configuration
    {
        #region fields

        /// <summary>
        /// Cast from a raw integer so the switch in TLSProtocols can match it as a case label; that
        /// case yields the name "Tls13".
        /// </summary>
        private const SecurityProtocolType Tls13Protocol = (SecurityProtocolType)12288;

        /// <summary>
        /// Backing fields for the cached settings; their default values (null, 0, false) mean not
        /// yet loaded, so a getter reads the config again whenever its field still holds that
        /// default.
        /// </summary>
        private static string serviceBusEndPoint;
        private static string serviceNamespace;
        private static string sasKey;
        private static string uriServicePath;
        private static string nettcpEndpoint;
        private static int maxBufferSize;
        private static long maxBufferPoolSize;
        private static long maxReceivedMessageSize;
        private static int bindingTimeout;
        private static string tlsProtocols;
        private static bool strictCertificateValidation;

        #endregion

        #region Public Properties

        public static string ServiceBusEndPoint
        {
            get
            {
                // A missing or empty setting leaves the field empty, so the lookup repeats on
                // every call until a value appears; the other string properties behave the same
                // way.
                if (string.IsNullOrEmpty(serviceBusEndPoint))
                {
                    serviceBusEndPoint = ConfigurationManager.AppSettings["ServiceBusEndPoint"];
                }

                return serviceBusEndPoint;
            }
        }

        public static string ServiceNamespace
        {
            get
            {
                if (string.IsNullOrEmpty(serviceNamespace))
                {
                    serviceNamespace = ConfigurationManager.AppSettings["ServiceNamespace"];
                }

                return serviceNamespace;
            }
        }

        public static string SasKey
        {
            get
            {
                if (string.IsNullOrEmpty(sasKey))
                {
                    sasKey = ConfigurationManager.AppSettings["SasKey"];
                }

                return sasKey;
            }
        }

        public static string UriServicePath
        {
            get
            {
                if (string.IsNullOrEmpty(uriServicePath))
                {
                    uriServicePath = ConfigurationManager.AppSettings["UriServicePath"];
                }

                return uriServicePath;
            }
        }

        public static string NettcpEndpoint
        {
            get
            {
                if (string.IsNullOrEmpty(nettcpEndpoint))
                {
                    nettcpEndpoint = ConfigurationManager.AppSettings["NettcpEndpoint"];
                }

                return nettcpEndpoint;
            }
        }

        public static int MaxBufferSize
        {
            get
            {
                if (maxBufferSize == 0)
                {
                    // int.Parse throws when the setting is absent (null) or not an integer, so a
                    // value must be configured; only a parsed zero is replaced.
                    maxBufferSize = int.Parse(ConfigurationManager.AppSettings["MaxBufferSize"]);
                    // Zero is read as no limit and becomes int.MaxValue, which is nonzero, so
                    // later calls skip the parse.
                    if (maxBufferSize == 0)
                    {
                        maxBufferSize = int.MaxValue;
                    }
                }

                return maxBufferSize;
            }
        }

        public static long MaxBufferPoolSize
        {
            get
            {
                if (maxBufferPoolSize == 0)
                {
                    // Parsed as a long, but the zero fallback is int.MaxValue (2147483647), not
                    // long.MaxValue.
                    maxBufferPoolSize = long.Parse(ConfigurationManager.AppSettings["MaxBufferPoolSize"]);
                    if (maxBufferPoolSize == 0)
                    {
                        maxBufferPoolSize = int.MaxValue;
                    }
                }

                return maxBufferPoolSize;
            }
        }

        public static long MaxReceivedMessageSize
        {
            get
            {
                if (maxReceivedMessageSize == 0)
                {
                    // Same rule as MaxBufferPoolSize: 0 in the config becomes int.MaxValue, and
                    // other values, including negatives, pass through unchanged.
                    maxReceivedMessageSize = long.Parse(ConfigurationManager.AppSettings["MaxReceivedMessageSize"]);
                    if (maxReceivedMessageSize == 0)
                    {
                        maxReceivedMessageSize = int.MaxValue;
                    }
                }

                return maxReceivedMessageSize;
            }
        }

        public static int BindingTimeout
        {
            get
            {
                if (bindingTimeout == 0)
                {
                    bindingTimeout = int.Parse(ConfigurationManager.AppSettings["BindingTimeout"]);
                    // A configured 0 becomes 60, which is then cached like any other value.
                    if (bindingTimeout == 0)
                    {
                        bindingTimeout = 60;
                    }
                }

                return bindingTimeout;
            }
        }

        public static string TLSProtocols
        {
            get
            {
                if (string.IsNullOrEmpty(tlsProtocols))
                {
                    tlsProtocols = ConfigurationManager.AppSettings["TLSProtocols"];
                    // Trimming makes a whitespace-only setting count as empty, e.g. "  " becomes
                    // "" and takes the fallback branch.
                    tlsProtocols = tlsProtocols?.Trim();
                    if (string.IsNullOrEmpty(tlsProtocols))
                    {
                        // This writes the process-wide security protocol used by later
                        // ServicePointManager connections, not a local value, and it happens only
                        // on a read that finds the setting blank.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        #pragma warning disable CS0618 // Type or member is obsolete
                        #pragma warning disable CS0612
                        // Maps the protocol read back: Ssl3, Tls, Tls11 or Tls12 yield "Tls12",
                        // the Tls13Protocol constant yields "Tls13", and any other value,
                        // including combined flags, yields "SystemDefault".
                        switch (ServicePointManager.SecurityProtocol)
                        {
                            case SecurityProtocolType.Ssl3:
                            case SecurityProtocolType.Tls:
                            case SecurityProtocolType.Tls11:
                            case SecurityProtocolType.Tls12:                                 
                                tlsProtocols = "Tls12";                                                 
                                break;  
                            case Tls13Protocol:                                        
                                tlsProtocols = "Tls13";                                        
                                break;
                            default:  
                                tlsProtocols = "SystemDefault";                                        
                                break;
                        }
                        #pragma warning restore CS0612
                        #pragma warning restore CS0618
                    }
                }

                // The stored name, whether configured or derived, is nonempty, so the switch and
                // the assignment above run at most once.
                return tlsProtocols;
            }
        }

        public static bool StrictCertificateValidation
        {
            get
            {
                // Only a false value is re-checked: once parsed as true it stays cached, but false
                // is re-read from the config on every call while the key exists.
                if (!strictCertificateValidation &&
                    ConfigurationManager.AppSettings["StrictCertificateValidation"] != null)
                {
                    // TryParse accepts "true" or "false" in any letter case; anything else, such
                    // as "yes", sets the field to false, and the return value is ignored.
                    bool.TryParse(
                        ConfigurationManager.AppSettings["StrictCertificateValidation"],
                        out strictCertificateValidation);
                }

                return strictCertificateValidation;
            }
        }

        #endregion
    }
}
