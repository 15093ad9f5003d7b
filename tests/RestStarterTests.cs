/*
 * Tests the REST starter and the REST service base. One test reads the web host a starter builds:
 * its api address, web binding, mex endpoint and behaviours. It then expects Start to report
 * false. The other two tests skip the starter: OpenWebHost serves ShopService on one web endpoint,
 * and real HTTP calls check the built-in ping, testconnection and swagger routes and the JSON
 * error answer.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Newtonsoft.Json.Linq;
using Xunit;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Inspectors;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    [ServiceContract]
    public interface IShopService : INDependencyEnabledRestService
    {
        [OperationContract]
        [WebGet(UriTemplate = "fail", ResponseFormat = WebMessageFormat.Json)]
        NServiceCallResult Fail();
    }

    /// <summary>
    /// The ping, testconnection and dependency routes come from the base; only Fail is its own, and
    /// it throws an exception whose inner message the error test expects.
    /// </summary>
    public class ShopService : NDependencyEnabledRestService, IShopService
    {
        public NServiceCallResult Fail()
        {
            throw new InvalidOperationException("outer", new ArgumentException("stock is empty"));
        }
    }

    public class ShopStarter : NRestWcfServiceStarter<ShopStarter, ShopService, IShopService>
    {
        /// <summary>
        /// Looked up once, when the type initialises, and shared by every use of
        /// ShopStarter.Instance().
        /// </summary>
        public static readonly int Port = Loopback.FreePort();

        protected override string GetEndpointAddress()
        {
            return "//127.0.0.1:" + Port + "/Shop";
        }
    }

    public class RestStarterTests
    {
        /// <summary>
        /// Serves the service type on a plain web host of one endpoint, with the behaviours the
        /// starters add.
        /// </summary>
        internal static WebServiceHost OpenWebHost<TService, TContract>(string address)
        {
            var host = new WebServiceHost(typeof(TService), new Uri(address));
            host.AddServiceEndpoint(typeof(TContract), NWcfUtils.InitWebHttpBinding(WebHttpSecurityMode.None), "");
            // Must come before Open, since a ServiceHost description cannot change once the host
            // is opened.
            host.AddBehaviors(typeof(TService));
            host.Open();
            return host;
        }

        [Fact]
        public void RestStarterBuildsAWebHostAtTheApiAddress()
        {
            INWcfServiceStarter service = ShopStarter.Instance();
            // Instance() returns the same starter as the line above, so this is the host that
            // Start will try to open.
            var host = ShopStarter.Instance().Host;
            var address = "http://127.0.0.1:" + ShopStarter.Port + "/Shop/api";

            Assert.IsType<WebServiceHost>(host);
            Assert.Equal(address, host.BaseAddresses.Single().ToString());
            var main = host.Description.Endpoints.Single(e => e.Contract.ContractType == typeof(IShopService));
            Assert.IsType<WebHttpBinding>(main.Binding);
            Assert.Equal(address + "/mex", host.Description.Endpoints.Single(e => e.Contract.ContractType == typeof(IMetadataExchange)).Address.Uri.ToString());
            // Every operation in the contract, inherited ones included, carries the parameter
            // inspector.
            Assert.All(main.Contract.Operations, o => Assert.NotNull(o.Behaviors.Find<NServiceParameterWebInspector>()));
            // Unlike the net.tcp starter, metadata over HTTP GET is switched on.
            Assert.True(host.Description.Behaviors.Find<ServiceMetadataBehavior>().HttpGetEnabled);
            Assert.NotNull(host.Description.Behaviors.Find<NServiceMessageWebInspector>());
            Assert.NotNull(host.Description.Behaviors.Find<NRestServiceErrorBehaviour>());
            Assert.IsType<NServiceAuthorizationWebInspector>(host.Authorization.ServiceAuthorizationManager);

            // Mono's web host takes no mex endpoint beside the web one.
            Assert.False(service.Start());
            service.Stop();
        }

        [Fact]
        public void RestServiceAnswersPingTestConnectionAndSwagger()
        {
            var address = "http://127.0.0.1:" + Loopback.FreePort() + "/Shop/api";
            var host = OpenWebHost<ShopService, IShopService>(address);
            try
            {
                // CallStatus is compared as a number because the JSON carries the enum as its
                // integer value.
                var ping = JObject.Parse(Loopback.Send(HttpMethod.Get, address + "/ping").Content.ReadAsStringAsync().Result);
                Assert.Equal("pong", (string)ping["CallStatusText"]);
                Assert.Equal((int)NServiceCallStatus.SUCCESSED, (int)ping["CallStatus"]);

                var test = JObject.Parse(Loopback.Send(HttpMethod.Get, address + "/testconnection").Content.ReadAsStringAsync().Result);
                Assert.Equal("*** Connectivity test successfully completed ***", (string)test["CallStatusText"]);

                var swagger = JObject.Parse(Loopback.Send(HttpMethod.Get, address + "/swagger.json").Content.ReadAsStringAsync().Result);
                Assert.Equal("2.0", (string)swagger["swagger"]);
                // basePath is the path part of the host address, without the scheme, host or port.
                Assert.Equal("/Shop/api", (string)swagger["basePath"]);
                // Operations inherited from the dependency contract appear under the Dependency
                // tag with a 400 response listed.
                var change = swagger["paths"]["/dependency/changeoccured/{operationtype}/table/{table}"]["put"];
                Assert.Equal("Dependency", (string)change["tags"][0]);
                Assert.NotNull(change["responses"]["400"]);
                // Ping is served but left out of the swagger paths.
                Assert.Null(swagger["paths"]["/ping"]);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void RestErrorIsAnsweredWithJsonAnd500()
        {
            var address = "http://127.0.0.1:" + Loopback.FreePort() + "/Shop/api";
            var host = OpenWebHost<ShopService, IShopService>(address);
            try
            {
                var response = Loopback.Send(HttpMethod.Get, address + "/fail");
                var body = JObject.Parse(response.Content.ReadAsStringAsync().Result);

                // The error behaviour turns the thrown exception into a 500 whose body is a call
                // result: status Exception, text from the inner exception, and the outer type name
                // in the detail.
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Equal((int)NServiceCallStatus.Exception, (int)body["CallStatus"]);
                Assert.Equal("stock is empty", (string)body["CallStatusText"]);
                Assert.Contains("InvalidOperationException", (string)body["CallStatusDetail"]);
            }
            finally
            {
                host.Close();
            }
        }
    }
}
