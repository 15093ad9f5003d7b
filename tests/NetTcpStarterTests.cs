/*
 * Tests the net.tcp service starter. Each starter subclass builds a host, and the tests read its
 * endpoints, discovery scopes and behaviours before Open, then start and stop it and check the
 * traced outcome. OrderStarter and RetryingStarter use DescriptionHost, so the system endpoints
 * stay readable. PlainStarter keeps the default host and shows that a failing build ends in a
 * false Start and an error trace. RetryingStarter is its own connection control, so the test can
 * count the Connect calls made by the retry timer.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Threading;
using Xunit;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Client.Utils.ConfigurationManager;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Inspectors;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class OrderService : NService
    {
    }

    [ServiceContract]
    public interface IFailingOrderService : INService
    {
        [OperationContract]
        void Fail();
    }

    public class FailingOrderService : NService, IFailingOrderService
    {
        public void Fail()
        {
            throw new InvalidOperationException("outer", new ArgumentException("order not found"));
        }
    }

    public class OrderStarter : NWcfServiceStarter<OrderStarter, OrderService, INService>
    {
        /// <summary>
        /// Looked up once, when the type initialises, and shared by all three starters in this
        /// file, each of which adds its own path.
        /// </summary>
        public static readonly int Port = Loopback.FreePort();
        public string Address = "//127.0.0.1:" + Port + "/Orders";

        protected override string GetEndpointAddress()
        {
            return Address;
        }

        /// <summary>
        /// Swaps in DescriptionHost so the UDP discovery endpoint the starter adds stays in the
        /// description for the first test to find.
        /// </summary>
        protected override ServiceHost CreateNewHost(Type serviceType, string serviceAddress)
        {
            return new DescriptionHost(serviceType, new Uri(serviceAddress));
        }

        /// <summary>
        /// Exposes the protected base helper that adds the net.tcp scheme and throws on a missing
        /// address, as EndpointAddressRules checks.
        /// </summary>
        public string EndpointAddress()
        {
            return Internal_GetEndpointAddress();
        }
    }

    /// <summary>
    /// A starter as a user writes it, with nothing overridden but its address.
    /// </summary>
    public class PlainStarter : NWcfServiceStarter<PlainStarter, OrderService, INService>
    {
        protected override string GetEndpointAddress()
        {
            return "//127.0.0.1:" + OrderStarter.Port + "/Plain";
        }
    }

    public class RetryingStarter : NWcfServiceStarter<RetryingStarter, OrderService, INService>, INConnectionControl
    {
        public int Connects;
        /// <summary>
        /// Set by BeforeHostOpen, so it marks the moment the timer got past the connection check
        /// and tried to open the host.
        /// </summary>
        public readonly ManualResetEventSlim Opening = new ManualResetEventSlim();

        protected override string GetEndpointAddress()
        {
            return "//127.0.0.1:" + OrderStarter.Port + "/Retry";
        }

        protected override ServiceHost CreateNewHost(Type serviceType, string serviceAddress)
        {
            return new DescriptionHost(serviceType, new Uri(serviceAddress));
        }

        /// <summary>
        /// Returning itself makes the base starter call Connect before opening, which the retry
        /// test depends on.
        /// </summary>
        protected override INConnectionControl GetConnectionControlProvider()
        {
            return this;
        }

        protected override void BeforeHostOpen(ServiceHost host)
        {
            Opening.Set();
        }

        /// <summary>
        /// Refuses the first two calls and throws at the third.
        /// </summary>
        public bool Connect()
        {
            // Atomic, since the starter's timer writes the count while the test thread reads
            // Connects.
            var call = Interlocked.Increment(ref Connects);
            if (call == 3)
            {
                throw new InvalidOperationException("network down");
            }

            // Calls one and two return false, call three throws, and every later call returns
            // true, so the host is opened only after the fourth call.
            return call > 3;
        }

        public string GetName()
        {
            return "Settings DB";
        }
    }

    public class NetTcpStarterTests
    {
        [Fact]
        public void StarterBuildsTheConfiguredHostAndReportsARefusedOpen()
        {
            // Host is read before Start, so the description can be checked without opening
            // anything.
            var starter = OrderStarter.Instance();
            INWcfServiceStarter service = starter;
            // The name set through the interface becomes one of the discovery scopes checked
            // below, next to the machine name.
            service.ServiceName = "OrderSvc";
            var host = starter.Host;
            var endpoints = host.Description.Endpoints;
            var address = "net.tcp://127.0.0.1:" + OrderStarter.Port + "/Orders";

            var main = endpoints.Single(e => e.Contract.ContractType == typeof(INService));
            Assert.Equal(address, main.Address.Uri.ToString());
            Assert.IsType<NetTcpBinding>(main.Binding);
            var scopes = main.EndpointBehaviors.OfType<EndpointDiscoveryBehavior>().Single().Scopes;
            Assert.Contains(NWcfUtils.GetEndpointDiscoveryScopeKey("OrderSvc"), scopes);
            Assert.Contains(NWcfUtils.GetEndpointDiscoveryScopeKey(Environment.MachineName), scopes);
            Assert.Equal(address + "/mex", endpoints.Single(e => e.Contract.ContractType == typeof(IMetadataExchange)).Address.Uri.ToString());
            Assert.Contains(endpoints, e => e is UdpDiscoveryEndpoint);

            var behaviors = host.Description.Behaviors;
            // Metadata goes only through the tcp mex endpoint here, so HTTP GET stays off, unlike
            // the REST starter.
            Assert.False(behaviors.Find<ServiceMetadataBehavior>().HttpGetEnabled);
            Assert.NotNull(behaviors.Find<NServiceMessageInspector>());
            Assert.True(behaviors.Find<NServiceErrorBehaviour>().IncludeExceptionDetails);
            Assert.NotNull(behaviors.Find<ServiceDiscoveryBehavior>());
            Assert.NotNull(behaviors.Find<NServiceAddressFilterBehaviour>());
            Assert.IsType<NServiceAuthorizationInspector>(host.Authorization.ServiceAuthorizationManager);

            using (var trace = new TraceCapture())
            {
                // Mono refuses the tcp mex endpoint beside the service one at Open.
                Assert.False(service.Start());
                Assert.Contains("Opening service", trace.Text);
                Assert.Contains("ERROR", trace.Text);
                // Stop must still close the host and log it even though Start returned false.
                service.Stop();
                Assert.Contains("Service is closed", trace.Text);
            }

            Assert.Equal(CommunicationState.Closed, host.State);
            // After Stop the starter holds a fresh host, so the closed one is not what Host
            // returns next.
            Assert.NotSame(host, starter.Host);
        }

        [Fact]
        public void StartLogsAndReturnsFalseInsteadOfThrowing()
        {
            INWcfServiceStarter starter = PlainStarter.Instance();
            using (var trace = new TraceCapture())
            {
                // Mono refuses the UDP discovery endpoint while the host is built.
                Assert.False(starter.Start());
                Assert.Contains("ERROR Contract 'TargetService' is not implemented", trace.Text);
            }
        }

        [Fact]
        public void ConnectionControlDefersTheStartToTheRetryTimer()
        {
            var starter = RetryingStarter.Instance();
            // Sets the private retry interval to 100 ms by reflection so four ticks fit well
            // inside the 10 second wait; if the field name changes, GetField returns null and
            // SetValue throws.
            typeof(NWcfServiceStarter<RetryingStarter, OrderService, INService>)
                .GetField("_startTimerInterval", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(starter, 100);

            using (var trace = new TraceCapture())
            {
                // Start succeeds at once because the refused first connection leaves the open to
                // the timer.
                Assert.True(((INWcfServiceStarter)starter).Start());
                // The first Connect refused, so no open has been tried yet.
                Assert.False(starter.Opening.IsSet);

                // A tick whose Connect threw schedules the next one.
                Assert.True(starter.Opening.Wait(10000));
                // Two refusals and one throw come before the fourth call, which lets the host
                // open.
                Assert.Equal(4, starter.Connects);
                Assert.Contains("Settings provider connection error", trace.Text);
                Assert.Contains("network down", trace.Text);
            }

            ((INWcfServiceStarter)starter).Stop();
        }

        [Fact]
        public void ServiceErrorIsAnsweredWithAFaultCarryingTheBaseMessage()
        {
            // A bare ServiceHost on a fresh port isolates the error behaviour from the starter's
            // other behaviours.
            var address = "net.tcp://127.0.0.1:" + Loopback.FreePort() + "/Faults";
            var host = new ServiceHost(typeof(FailingOrderService), new Uri(address));
            host.AddServiceEndpoint(typeof(IFailingOrderService), NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false), "");
            host.Description.Behaviors.Add(new NServiceErrorBehaviour { IncludeExceptionDetails = true });
            host.Open();
            try
            {
                var factory = new ChannelFactory<IFailingOrderService>(NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false), address);
                // The service throws InvalidOperationException wrapping ArgumentException; the
                // fault message is the inner one, while Detail.Type names the outer type.
                var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => factory.CreateChannel().Fail());
                Assert.Equal("order not found", fault.Message);
                Assert.Equal(typeof(InvalidOperationException).FullName, fault.Detail.Type);
                factory.Abort();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void EndpointAddressRules()
        {
            // A new instance rather than Instance(), so changing Address does not touch the shared
            // starter the other tests use.
            var starter = new OrderStarter();
            starter.Address = "//127.0.0.1:1/A";
            Assert.Equal("net.tcp://127.0.0.1:1/A", starter.EndpointAddress());

            starter.Address = "net.tcp://127.0.0.1:1/B";
            Assert.Equal("net.tcp://127.0.0.1:1/B", starter.EndpointAddress());

            starter.Address = null;
            // A null address gives a plain Exception whose message names the starter kind.
            var error = Assert.Throws<Exception>(() => starter.EndpointAddress());
            Assert.Contains("[Net Tcp Service]", error.Message);
            Assert.Contains("address is not found", error.Message);
        }
    }
}
