/*
 * A ServiceHostFactory that Windows Activation Services uses to build configured hosts.
 * CreateServiceHost lets the base create the host, then calls Internal_CreateServiceHost. That
 * method first configures trace and then the DAL. It then calls AfterHostCreated, which wires
 * lifecycle events to overridable log hooks, adds metadata, endpoint, authorization and address
 * filter behaviors, and adds one endpoint per binding. Subclasses must supply ConfigureDAL and can
 * change the bindings, the log prefix and the metadata exchange binding.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Types.Patterns;

using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Resource;

namespace ZENMETRA.Platform.Services.Hosting.Execution.WAS
{
    public abstract class NServiceHostFactory<TWcfService, TWcfInterface> : ServiceHostFactory where TWcfService : NService where TWcfInterface : INService
    {

        protected abstract void ConfigureDAL();
        protected virtual void ConfigureNTrace() { }

        /// <summary>
        /// Prefix added to every lifecycle log line written below.
        /// </summary>
        protected virtual string GetDescriptionPrefix() {
            return " [Net Tcp Service] ";
        }

        /// <summary>
        /// Logs the unrecognised message itself as text, with the prefix.
        /// </summary>
        protected virtual void HostUnknownMessageReceived(UnknownMessageReceivedEventArgs e) {
            NSingleton<NTrace>.Instance().Error(GetDescriptionPrefix() + string.Format(Translator.Translate(ServicesHostingResources.Service_UnknownException,true), e.Message.ToString()));
        }

        protected virtual void HostClosed() {
            NSingleton<NTrace>.Instance().Info(GetDescriptionPrefix() + Translator.Translate(ServicesHostingResources.ServiceIsClosed,true));
        }

        protected virtual void HostClosing() {
            NSingleton<NTrace>.Instance().Info(GetDescriptionPrefix() + Translator.Translate(ServicesHostingResources.ClosingService,true));
        }

        protected virtual void HostOpened() {
            NSingleton<NTrace>.Instance().Info(GetDescriptionPrefix() + Translator.Translate(ServicesHostingResources.ServiceIsOpened_WaitingConnections,true));
        }

        protected virtual void HostOpening() {
            NSingleton<NTrace>.Instance().Info(GetDescriptionPrefix() + Translator.Translate(ServicesHostingResources.OpeningService,true));
        }

        /// <summary>
        /// Runs each time the factory builds a host, so trace and DAL setup run once per host
        /// created.
        /// </summary>
        protected virtual void BeforeCreateHost() {
            ConfigureNTrace();
            ConfigureDAL(); //new host instance olunca DAL yaratiliyor 
        }

        protected virtual ServiceHostBase AfterHostCreated(ServiceHostBase host) {
            // Each handler only forwards to a virtual hook, so subclasses can change the logging
            // without rewiring events.
            host.Opening += (sender, e) => { HostOpening(); };
            host.Opened += (sender, e) => { HostOpened(); };
            host.Closing += (sender, e) => { HostClosing(); };
            host.Closed += (sender, e) => { HostClosed(); };
            host.UnknownMessageReceived += (sender, e) => { HostUnknownMessageReceived(e); };

            //behaviours
            host.AddServiceMetadataBehavior();
        
            //endpoints
            AddServiceEndPoints(ref host);
   
            // Authorization and service behaviors come from the concrete service type, after the
            // endpoints exist.
            host.AddAuthorizationInspector(typeof(TWcfService));
            host.AddBehaviors(typeof(TWcfService));

            // The address filter behavior is added after all other setup.
            host.Description.Behaviors.Add(new NServiceAddressFilterBehaviour());

            return host;
        }

        /// <summary>
        /// Adds the Configured EndPoints to the given serviceHostBase
        /// </summary>
        /// <param name="host">ServiceHost Base to config</param>
        /// Note: Overriding this method should be avoided as long as not really needed.
        protected void AddServiceEndPoints(ref ServiceHostBase host) {
            // One service endpoint per binding info, each with discovery and its own metadata
            // exchange endpoint.
            foreach (var bnd in GetBindings()) {
                // The cast needs host to be a ServiceHost; AddServiceEndpoint is called on that
                // type.
                var endPoint = ((ServiceHost)host).AddServiceEndpoint(typeof(TWcfInterface), bnd.Binding, bnd.ServiceAddress);

                endPoint.AddEndpointDiscoveryBehavior(); //it would be nice to add custom scope but requires interface change;

                // GetCustomMetadataExchangeEndpoint returns null unless a subclass overrides it.
                host.AddMetadataExchangeEndpoint(bnd, GetCustomMetadataExchangeEndpoint(bnd));
            }
        }

        /// <summary>
        /// Internal Api(makes updating ZENMETRA easier)
        /// Hosting Logic
        /// </summary>
        /// <param name="serviceHostBase">service host base to config</param>
        /// <returns>configured serviceHostBase</returns>
        protected virtual ServiceHostBase Internal_CreateServiceHost(ServiceHostBase serviceHostBase) {
            BeforeCreateHost();
            var host = AfterHostCreated(serviceHostBase);

            // The result of AfterHostCreated is cast back to ServiceHost, so an override must keep
            // returning a ServiceHost.
            return (ServiceHost)host;
        }

        /// <summary>
        /// This methos is overriden from base <see cref="ServiceHostFactory"/> for WAS(Windows Activation Services)
        /// </summary>
        /// <param name="serviceType">service instance type</param>
        /// <param name="baseAddresses">base addresses</param>
        /// <returns>configured service host</returns>
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses) {
            // The base factory creates a plain ServiceHost for the type and addresses; all
            // configuration is then applied to it.
            return (ServiceHost)Internal_CreateServiceHost(base.CreateServiceHost(serviceType, baseAddresses));
        }

        /// <summary>
        /// Default: one net.tcp endpoint at the base address with SecurityMode.None.
        /// </summary>
        protected virtual NServiceBindingInfo[] GetBindings() {
            return new[] { 
                new NServiceBindingInfo("",NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false)) 
            };
        }

        protected virtual CustomBinding GetCustomMetadataExchangeEndpoint(NServiceBindingInfo bnd) {
            return null;
        }
    }
}
