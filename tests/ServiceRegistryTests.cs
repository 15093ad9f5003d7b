/*
 * Tests service registry support against two local servers. EurekaRegistryServer keeps real
 * registry state. Through its lastRenewalTimestamp the test watches the manager register, send
 * heartbeats, register again after a 404 and deregister. RecordingServer answers with a fixed
 * status and body, so the provider's request paths, registration XML and error mapping can be
 * checked. Instance() builds the instance description most of the tests share.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using EurekaServer;
using Xunit;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Exceptions;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class ServiceRegistryTests
    {
        private static ServiceRegistryInstanceInfo Instance()
        {
            return new ServiceRegistryInstanceInfo { AppName = "ORDERS", HostName = "127.0.0.1", VipAddress = "orders", SVipAddress = "sorders", Port = 8080 };
        }

        [Fact]
        public void ManagerRegistersBeatsReRegistersAfter404AndDeregisters()
        {
            using (var registry = new EurekaRegistryServer(Loopback.FreePort()))
            using (var trace = new TraceCapture())
            {
                var manager = new ServiceRegistryManager();
                var url = registry.Address + "apps/ORDERS/127.0.0.1:orders:8080";
                // Returns the instance's last renewal time, or null on any status other than OK,
                // so one probe shows registration, heartbeats and removal.
                Func<string> renewal = () =>
                {
                    var response = Loopback.Send(HttpMethod.Get, url);
                    return response.StatusCode == HttpStatusCode.OK ? XElement.Parse(response.Content.ReadAsStringAsync().Result).Element("leaseInfo").Element("lastRenewalTimestamp").Value : null;
                };

                // A heartbeat interval of 1 keeps renewals frequent enough for the waits below,
                // which give up after 10 seconds.
                manager.StartServiceRegistryOperations(GetType().Assembly, Instance(), new ServiceRegistrySettings { EnableServiceRegistry = true, ServiceRegistryAddr = registry.Address, HeartBeatInterval = 1 });
                var registered = renewal();
                Assert.NotNull(registered);
                // A changed timestamp proves that a heartbeat reached the registry.
                Loopback.WaitFor(() => renewal() != registered);

                // Deleting the instance from outside makes the next heartbeat get a 404; the
                // manager logs it and registers again, so the probe turns non-null.
                Loopback.Send(HttpMethod.Delete, url);
                Loopback.WaitFor(() => renewal() != null);
                Assert.Contains("Registration with Hostname: 127.0.0.1 not found", trace.Text);

                manager.StopServiceRegistryOperations();
                // Stopping deregisters, so the instance is gone at once without any wait.
                Assert.Null(renewal());
            }
        }

        [Fact]
        public void DisabledSettingsStartNothing()
        {
            using (var registry = new EurekaRegistryServer(Loopback.FreePort()))
            {
                // EnableServiceRegistry is left unset, so nothing registers even though an address
                // is given.
                new ServiceRegistryManager().StartServiceRegistryOperations(GetType().Assembly, Instance(), new ServiceRegistrySettings { ServiceRegistryAddr = registry.Address });
                Assert.Empty(XElement.Parse(Loopback.Send(HttpMethod.Get, registry.Address + "apps").Content.ReadAsStringAsync().Result).Elements());
            }
        }

        [Fact]
        public void ProviderQueriesAndUpdatesUseTheProtocolPaths()
        {
            using (var registry = new RecordingServer { Body = "<applications><application><name>ORDERS</name></application></applications>" })
            {
                // The slash is trimmed here and kept in the next test, yet both record
                // single-slash paths, so the provider joins base and path either way.
                var provider = new EurekaServiceRegistryProvider(new ServiceRegistrySettings { ServiceRegistryAddr = registry.Url.TrimEnd('/') });
                var info = Instance();
                foreach (ServiceRegistryQueryEnum query in Enum.GetValues(typeof(ServiceRegistryQueryEnum)))
                {
                    // The XML answer comes back as JSON text for every query kind.
                    Assert.Contains("\"name\":\"ORDERS\"", (string)provider.GetAllRegisteredServices(query, info));
                }

                registry.Body = "not xml";
                // A body that is not XML comes back unchanged.
                Assert.Equal("not xml", provider.GetAllRegisteredServices(ServiceRegistryQueryEnum.AllApps, info));
                provider.TurnOnServiceInstance(info);
                provider.TurnOffServiceInstance(info);
                provider.UpdateMetadata("zone", "a", info);

                // One GET per query kind in enum order, the extra /apps from the non-XML call,
                // then status UP, OUT_OF_SERVICE and the metadata update as a query string.
                Assert.Equal(new[]
                {
                    "GET /apps", "GET /apps/ORDERS", "GET /apps/ORDERS/127.0.0.1:orders:8080", "GET /vips/orders", "GET /svips/sorders", "GET /apps",
                    "PUT /apps/ORDERS/127.0.0.1:orders:8080/status?value=UP", "PUT /apps/ORDERS/127.0.0.1:orders:8080/status?value=OUT_OF_SERVICE",
                    "PUT /apps/ORDERS/127.0.0.1:orders:8080/metadata?zone=a"
                }, registry.Received.Select(r => r.Method + " " + r.PathAndQuery));
            }
        }

        [Fact]
        public void ProviderSendsTheRegistrationBodyAndRaisesOnErrorStatuses()
        {
            using (var registry = new RecordingServer { Status = 204 })
            {
                var provider = new EurekaServiceRegistryProvider(new ServiceRegistrySettings { ServiceRegistryAddr = registry.Url, EvictionDurationInSecs = 45 });
                // No Port is set, so the body carries the provider's own port value, and
                // instanceId is built as host:vip:port from it.
                var info = new ServiceRegistryInstanceInfo { AppName = "ORDERS", HostName = "srv1", VipAddress = "api", HealthCheckUrl = "http://srv1/ping?a=1&b=2" };
                provider.RegisterService(info);

                var body = XElement.Parse(registry.Received.Single().Body);
                Assert.Equal("/apps/ORDERS", registry.Received.Single().PathAndQuery);
                Assert.Equal("srv1:api:2023", (string)body.Element("instanceId"));
                Assert.Equal("srv1", (string)body.Element("hostName"));
                // The ampersands in the URL survive XML escaping and come back intact.
                Assert.Equal("http://srv1/ping?a=1&b=2", (string)body.Element("healthCheckUrl"));
                Assert.Equal("2023", (string)body.Element("port"));
                // The eviction duration comes from the settings, not from the instance.
                Assert.Equal("45", (string)body.Element("leaseInfo").Element("evictionDurationInSecs"));
                Assert.Equal("WcfService", (string)body.Element("dataCenterInfo").Element("metadata").Element("instance-type"));

                registry.Status = 404;
                // Errors arrive wrapped in AggregateException, so the type is checked on the inner
                // exception; a 404 maps to RegistrationNotFoundException.
                Assert.IsType<RegistrationNotFoundException>(Assert.Throws<AggregateException>(() => provider.SendHeartBeatFor(info)).InnerException);
                registry.Status = 500;
                registry.Body = "registry is full";
                var error = Assert.Throws<AggregateException>(() => provider.DeregisterService(info)).InnerException;
                Assert.IsType<ServiceRegistryOperationException>(error);
                // Other error statuses put the status name and the response body into the message.
                Assert.Equal("(Http:InternalServerError) registry is full", error.Message);
            }
        }
    }
}
