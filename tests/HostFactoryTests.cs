/*
 * Builds hosts through three factory kinds and checks what each puts on them. The net.tcp factory
 * adds the main endpoint with discovery, metadata exchange, a UDP discovery endpoint, error and
 * address filter behaviors and its authorization inspector. The REST factory yields a
 * WebServiceHost with a web binding, web error behavior, a message inspector and web
 * authorization. The dependency-enabled factory also subscribes its base address through the
 * dependency helper and unsubscribes when the host closes. Each subclass exposes Create so tests
 * can call the protected CreateServiceHost directly.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.ServiceModel.Web;
using Newtonsoft.Json.Linq;
using Xunit;
using ZENMETRA.DAL.Dependency.DTO;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Execution.WAS;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Platform.Services.Hosting.Inspectors;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class OrderHostFactory : NServiceHostFactory<OrderService, INService>
    {
        /// <summary>
        /// Counts ConfigureDAL calls; the first test expects exactly one per host built.
        /// </summary>
        public int DalConfigurations;

        protected override void ConfigureDAL()
        {
            DalConfigurations++;
        }

        // Mono's plain ServiceHost refuses the UDP discovery endpoint that the factory adds.
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            // The first test finds the metadata and discovery endpoints on the host returned here.
            return (ServiceHost)Internal_CreateServiceHost(new DescriptionHost(serviceType, baseAddresses));
        }

        public ServiceHost Create(Uri address)
        {
            return CreateServiceHost(typeof(OrderService), new[] { address });
        }
    }

    public class ShopHostFactory : NRestServiceHostFactory<ShopService, IShopService>
    {
        /// <summary>
        /// Left empty so that building a host needs no data layer.
        /// </summary>
        protected override void ConfigureDAL()
        {
        }

        public ServiceHost Create(Uri address)
        {
            return CreateServiceHost(typeof(ShopService), new[] { address });
        }
    }

    public class StockHostFactory : NDependencyEnabledRestServiceHostFactory<ShopService, IShopService>
    {
        protected override void ConfigureDAL()
        {
        }

        public ServiceHost Create(Uri address)
        {
            return CreateServiceHost(typeof(ShopService), new[] { address });
        }

        /// <summary>
        /// Unhooks the inherited handlers from the helper's static events; the dependency test
        /// calls this in finally so they do not outlive it.
        /// </summary>
        public static void Detach()
        {
            GenericDependencyHelper.AfterSubscription -= AfterSubscriptionHandler;
            GenericDependencyHelper.AfterUnsubscription -= AfterUnSubscriptionHandler;
        }
    }

    public class HostFactoryTests
    {
        [Fact]
        public void ServiceFactoryBuildsTheConfiguredNetTcpHost()
        {
            var factory = new OrderHostFactory();
            // A fixed port is enough because this host is only built and inspected, never opened.
            var host = factory.Create(new Uri("net.tcp://127.0.0.1:9001/Orders"));

            // Building one host runs ConfigureDAL once.
            Assert.Equal(1, factory.DalConfigurations);
            // Single, so exactly one endpoint carries the service contract; the rest are metadata
            // and discovery endpoints.
            var main = host.Description.Endpoints.Single(e => e.Contract.ContractType == typeof(INService));
            Assert.IsType<NetTcpBinding>(main.Binding);
            Assert.Single(main.EndpointBehaviors.OfType<EndpointDiscoveryBehavior>());
            Assert.Contains(host.Description.Endpoints, e => e.Contract.ContractType == typeof(IMetadataExchange));
            Assert.Contains(host.Description.Endpoints, e => e is UdpDiscoveryEndpoint);
            Assert.NotNull(host.Description.Behaviors.Find<NServiceErrorBehaviour>());
            Assert.NotNull(host.Description.Behaviors.Find<NServiceAddressFilterBehaviour>());
            Assert.IsType<NServiceAuthorizationInspector>(host.Authorization.ServiceAuthorizationManager);
        }

        [Fact]
        public void RestFactoryBuildsAWebHost()
        {
            // Built and inspected only, never opened.
            var host = new ShopHostFactory().Create(new Uri("http://127.0.0.1:9002/Shop/api"));

            Assert.IsType<WebServiceHost>(host);
            var main = host.Description.Endpoints.Single(e => e.Contract.ContractType == typeof(IShopService));
            Assert.IsType<WebHttpBinding>(main.Binding);
            Assert.NotNull(host.Description.Behaviors.Find<NRestServiceErrorBehaviour>());
            Assert.NotNull(host.Description.Behaviors.Find<NServiceMessageWebInspector>());
            Assert.IsType<NServiceAuthorizationWebInspector>(host.Authorization.ServiceAuthorizationManager);
        }

        [Fact]
        public void DependencyFactoryCallsBackAtItsBaseAddressAndUnsubscribesOnClose()
        {
            var factory = new StockHostFactory();
            var address = new Uri("http://127.0.0.1:9003/App/restservice.svc");
            // RecordingServer keeps each request it receives for the assertions below.
            var remote = new RecordingServer();
            var callBack = new StockCallBack(remote.Url);
            // Settings for the remote calls; the subscribe request is then expected as PUT and the
            // unsubscribe as POST.
            callBack.Settings.ResourceSubscribeMethodType = RestDependencyMethodType.GET;
            callBack.Settings.ResourceUnsubscribeMethodType = RestDependencyMethodType.Post;
            try
            {
                // WAS calls the public overload, which Mono leaves unimplemented after the base
                // addresses are kept.
                Assert.Throws<NotImplementedException>(() => factory.CreateServiceHost("ShopService", new[] { address }));
                // The protected overload with base addresses builds a web host.
                var host = factory.Create(address);
                Assert.IsType<WebServiceHost>(host);

                // Subscribing runs the factory's handler, which sends one request whose
                // callbackBaseAddr is the host address cut back to its application folder:
                // /App/restservice.svc becomes /App/.
                GenericDependencyHelper.Subscribe(callBack);
                var subscribe = remote.Received.Single();
                Assert.Equal("PUT", subscribe.Method);
                Assert.Equal("http://127.0.0.1:9003/App/", (string)JObject.Parse(subscribe.Body)["callbackBaseAddr"]);

                // Closing the host sends the unsubscribe request, by POST, to /unsubscribe.
                host.Close();
                Assert.Equal("POST", remote.Received.Last().Method);
                Assert.Equal("/unsubscribe", remote.Received.Last().PathAndQuery);
            }
            finally
            {
                // Runs even if an assertion fails, so the static helper keeps no handler or
                // subscription from this test.
                StockHostFactory.Detach();
                GenericDependencyHelper.Unsubscribe(callBack);
                remote.Dispose();
            }
        }
    }
}
