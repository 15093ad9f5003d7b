// Stand-in for ZENMETRA.Platform.Services.Client.Utils (the platform's client helpers, not available here).
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ZENMETRA.Platform.Services.Client.Utils.ConfigurationManager
{
    /// <summary>
    /// What a starter checks before it opens its host: whether the settings source can be reached.
    /// </summary>
    public interface INConnectionControl
    {
        bool Connect();
        string GetName();
    }
}

namespace ZENMETRA.Platform.Services.Client.Utils
{
    public static class NWcfUtils
    {
        /// <summary>
        /// The ServiceAddr appSetting of the running program, without protocol (//host:port/Name).
        /// </summary>
        public static string GetEndpointAddress()
        {
            return System.Configuration.ConfigurationManager.AppSettings["ServiceAddr"];
        }

        /// <param name="portSharingEnabled">whether other services may listen on the same port</param>
        /// <param name="keepSessionsOpen">whether idle sessions stay open, as duplex clients need</param>
        public static NetTcpBinding InitNetTCPBinding(SecurityMode securityMode, bool portSharingEnabled, bool keepSessionsOpen)
        {
            var binding = new NetTcpBinding(securityMode);
            binding.PortSharingEnabled = portSharingEnabled;

            if (keepSessionsOpen)
            {
                binding.ReceiveTimeout = TimeSpan.MaxValue;
            }

            return binding;
        }

        public static WebHttpBinding InitWebHttpBinding(WebHttpSecurityMode securityMode)
        {
            return new WebHttpBinding(securityMode);
        }

        /// <summary>
        /// The REST host listens at .../api: a trailing /restservice.svc becomes /api, and /api is
        /// added when the address ends in neither.
        /// </summary>
        public static string ReplaceRestEndpointAddressToApi(string address)
        {
            if (address.EndsWith("/restservice.svc", StringComparison.OrdinalIgnoreCase))
            {
                return address.Substring(0, address.Length - "/restservice.svc".Length) + "/api";
            }

            return address.EndsWith("/api") ? address : address + "/api";
        }

        public static void CloseConnection(ICommunicationObject connection)
        {
            try
            {
                connection.Close();
            }
            catch
            {
                connection.Abort();
            }
        }

        /// <summary>
        /// The HTTP request header of that name, else the SOAP header of that name with an empty
        /// namespace; null when the call has neither.
        /// </summary>
        public static string FromHeader(string key)
        {
            var context = OperationContext.Current;
            if (context == null)
            {
                return null;
            }

            object property;
            if (context.IncomingMessageProperties.TryGetValue(HttpRequestMessageProperty.Name, out property))
            {
                var value = ((HttpRequestMessageProperty)property).Headers[key];
                if (value != null)
                {
                    return value;
                }
            }

            var index = context.IncomingMessageHeaders.FindHeader(key, string.Empty);
            return index < 0 ? null : context.IncomingMessageHeaders.GetHeader<string>(index);
        }

        /// <summary>
        /// The Token header, else the bearer value of the Authorization header.
        /// </summary>
        public static string GetTokenFromHeader()
        {
            var token = FromHeader("Token");
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }

            var authorization = FromHeader("Authorization");
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return authorization.Substring("Bearer ".Length).Trim();
            }

            return null;
        }

        /// <summary>
        /// The key itself when it is an absolute URI, else a urn made from it.
        /// </summary>
        public static Uri GetEndpointDiscoveryScopeKey(string key)
        {
            Uri scope;
            return Uri.TryCreate(key, UriKind.Absolute, out scope) ? scope : new Uri("urn:" + Uri.EscapeDataString(key));
        }
    }
}
