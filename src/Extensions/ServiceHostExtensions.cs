/*
 * Extension methods that configure a WCF service host while it is being set up: metadata
 * publishing, the authorization manager, message, error and parameter inspectors, a metadata
 * exchange endpoint and discovery scopes. Most of them choose between a REST path and a SOAP path
 * by testing whether the host is a WebServiceHost. Attributes on the service type decide which
 * checks the inspectors run and whether process info is added to logging. They add to the host
 * description, which WCF reads when the host is opened, so they are meant to be called before
 * opening.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.ServiceModel.Web;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Platform.Services.Hosting.Inspectors;
using ZENMETRA.Platform.Services.Hosting.Inspectors.Bases;
using Type = System.Type;

namespace ZENMETRA.Platform.Services.Hosting.Extensions
{
    public static class ServiceHostExtensions
    {
        public static void AddServiceMetadataBehavior(this ServiceHostBase host)
        {
            // HTTP GET metadata is enabled only for web hosts; other hosts still get the behavior,
            // with HttpGetEnabled set to false.
            var isWebProtocol = host is WebServiceHost;

            host.Description.Behaviors.Add(new ServiceMetadataBehavior
            {
                HttpGetEnabled = isWebProtocol
            });
        }

        public static void AddAuthorizationInspector(this ServiceHostBase host, Type wcfServiceType)
        {
            // Each check stays on unless the service class itself carries the matching Disable
            // attribute; with inherit false, attributes on base classes are not considered.
            var checkAuthorized = wcfServiceType.GetCustomAttribute<DisableCheckAuthorizedAttribute>(false).NotAssigned();
            var checkSecureApp = wcfServiceType.GetCustomAttribute<DisableCheckSecureAppAttribute>(false).NotAssigned();

            if (host is WebServiceHost)
            {
                host.Authorization.ServiceAuthorizationManager = new NServiceAuthorizationWebInspector(checkAuthorized, checkSecureApp);
            }
            else
            {
                host.Authorization.ServiceAuthorizationManager = new NServiceAuthorizationInspector(checkAuthorized, checkSecureApp);
            }
        }

        public static void AddBehaviors(this ServiceHostBase host, Type wcfServiceType)
        {
            // Stays null unless the service type opts in with EnableProcessInfoForLog; the message
            // inspectors receive the delegate either way.
            SetContextInfoDelegate setProcessIdForLog = null;

            if (wcfServiceType.GetCustomAttribute<EnableProcessInfoForLogAttribute>(false).Assigned())
            {
                setProcessIdForLog = contextInfo => { NSingleton<ZENMETRA.Common.Types.Utils.Process.NProcess>.Instance().Provider.SetProcessId(contextInfo); };
            }


            if (host is WebServiceHost)
            {
                host.Description.Behaviors.Add(new NRestServiceErrorBehaviour { IncludeExceptionDetails = true });
                host.Description.Behaviors.Add(new NServiceMessageWebInspector(setProcessIdForLog));

                // Only endpoints already in the description get the parameter inspector on their
                // operations, so endpoints added later go without it.
                foreach (var endpoint in host.Description.Endpoints)
                {
                    foreach (var operationDescription in endpoint.Contract.Operations)
                    {
                        operationDescription.Behaviors.Add(new NServiceParameterWebInspector());
                    }
                }
            }
            else
            {
                host.Description.Behaviors.Add(new NServiceMessageInspector(setProcessIdForLog));
                host.Description.Behaviors.Add(new NServiceErrorBehaviour { IncludeExceptionDetails = true });
                // SOAP hosts become discoverable: the discovery behavior plus a UDP discovery
                // endpoint let clients find the service by probing.
                host.Description.Behaviors.Add(new ServiceDiscoveryBehavior());
                
                host.AddServiceEndpoint(new UdpDiscoveryEndpoint());
            }
        }

        public static void AddMetadataExchangeEndpoint(this ServiceHostBase host, NServiceBindingInfo bnd, CustomBinding customBinding)
        {
            CustomBinding mexBinding = null;

            // The MEX binding follows the service binding's transport; TCP turns on port sharing
            // so the MEX endpoint can share a port with the service endpoint.
            if (bnd.Binding is NetTcpBinding)
            {
                mexBinding = new CustomBinding(MetadataExchangeBindings.CreateMexTcpBinding());
                mexBinding.Elements.Find<TcpTransportBindingElement>().PortSharingEnabled = true;
            }
            else if (bnd.Binding is BasicHttpBinding || bnd.Binding is WSHttpBinding || bnd.Binding is WSDualHttpBinding || bnd.Binding is WebHttpBinding)
            {
                mexBinding = new CustomBinding(MetadataExchangeBindings.CreateMexHttpBinding());
            }
            else if (bnd.Binding is BasicHttpsBinding)
            {
                mexBinding = new CustomBinding(MetadataExchangeBindings.CreateMexHttpsBinding());
            }
            else if (bnd.Binding is NetNamedPipeBinding)
            {
                mexBinding = new CustomBinding(MetadataExchangeBindings.CreateMexNamedPipeBinding());
            }
            else
            {
                // Any other binding reuses the caller's custom binding, which may be null, and in
                // that case no MEX endpoint is added.
                mexBinding = customBinding;
            }

            // The endpoint address is the service address plus "/mex", and the cast to ServiceHost
            // throws InvalidCastException for any host type not derived from it.
            if (mexBinding.Assigned())
            {
                ((ServiceHost)host).AddServiceEndpoint(typeof(IMetadataExchange), mexBinding, bnd.ServiceAddress + "/mex");
            }
        }

        public static void AddEndpointDiscoveryBehavior(this ServiceEndpoint endPoint, params string[] extraScopes)
        {
            var discoveryBehaviour = new EndpointDiscoveryBehavior();
            // Every endpoint gets a fixed base scope and a scope for the current machine name, so
            // discovery clients can filter by product and by machine.
            discoveryBehaviour.Scopes.Add(NWcfUtils.GetEndpointDiscoveryScopeKey("http://www.vendor.example/ZENMETRA/Services/"));
            discoveryBehaviour.Scopes.Add(NWcfUtils.GetEndpointDiscoveryScopeKey(Environment.MachineName));

            // A null or empty extraScopes adds nothing, and unassigned entries inside it are
            // skipped.
            if (extraScopes.Assigned() && extraScopes.Any())
            {
                foreach (var scopeKey in extraScopes)
                {
                    if (scopeKey.Assigned())
                    {
                        discoveryBehaviour.Scopes.Add(NWcfUtils.GetEndpointDiscoveryScopeKey(scopeKey));

                    }
                }
            }

            endPoint.EndpointBehaviors.Add(discoveryBehaviour);
        }
    }
}
