/*
 * Registers, renews, changes and removes a service instance in an HTTP registry that exchanges
 * XML. Each public operation fills a relative path template with the instance's app name, instance
 * id or VIP addresses, then calls DoHttpCall and blocks on it with Wait. DoHttpCall opens a new
 * HttpClient on the settings' base address and sends the request. Only registration sends a body,
 * built by escaping instance fields into the postData template. Responses 200 and 204 succeed, 404
 * becomes RegistrationNotFoundException, and any other status becomes
 * ServiceRegistryOperationException carrying the response text.
 */
using System;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Exceptions;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers;
using System.Security;
using System.Text;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using System.Threading.Tasks;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers
{
    /// <summary>
    /// This class implements Service Register Provider Integration
    /// </summary>
    internal class EurekaServiceRegistryProvider : ServiceRegistryProviderBase
    {
        /// <summary>
        /// XML body for registration. Each {name} placeholder is swapped in BindSvcInfoToPostData.
        /// The status UP, the data-center name and the fixed metadata values are sent exactly as
        /// written here, so every registration announces the instance as UP.
        /// </summary>
        private string postData = @"<instance>
                                  <instanceId>{instanceId}</instanceId>
                                  <hostName>{hostName}</hostName>
                                  <app>{appID}</app>
                                  <ipAddr>{ipAddr}</ipAddr>
                                  <vipAddress>{vipAddress}</vipAddress>
                                  <secureVipAddress>{svipAddress}</secureVipAddress>
                                  <status>UP</status>
                                  <port>{port}</port>
                                  <securePort>{securePort}</securePort>
                                  <homePageUrl>{homePageUrl}</homePageUrl>
                                  <statusPageUrl>{statusPageUrl}</statusPageUrl>
                                  <healthCheckUrl>{healthCheckUrl}</healthCheckUrl>
                                  <dataCenterInfo>
                                    <name>MyOwn</name>
                                    <metadata>
                                      <ami-launch-index>Default</ami-launch-index>
                                      <local-hostname>Default</local-hostname>
                                      <availability-zone></availability-zone>
                                      <instance-id></instance-id>
                                      <public-ipv4></public-ipv4>
                                      <public-hostname></public-hostname>
                                      <ami-manifest-path></ami-manifest-path>
                                      <local-ipv4>127.0.0.1</local-ipv4>
                                      <hostname></hostname>
                                      <ami-id></ami-id>
                                      <instance-type>{instanceType}</instance-type>
                                    </metadata>
                                  </dataCenterInfo>
                                  <leaseInfo>
                                    <evictionDurationInSecs>{evictionDurationInSecs}</evictionDurationInSecs>
                                  </leaseInfo>
                                  <metadata />
                                </instance>
                                ";
        
        /// <summary>
        /// The base class keeps the settings as _settings, which supply the registry base address
        /// and the eviction duration.
        /// </summary>
        internal EurekaServiceRegistryProvider(ServiceRegistrySettings settings) : base(settings) { }
        public override void RegisterService(ServiceRegistryInstanceInfo svcInfo)
        { 
            // POST to apps/{appID}. DoHttpCall builds the XML body only because the operation name
            // is POST.
            string apiAddr = GetServiceRegistryApiAddr("apps/{appID}", svcInfo);
            DoHttpCall(svcInfo, apiAddr, "POST").Wait();
        }
        public override void DeregisterService(ServiceRegistryInstanceInfo svcInfo)
        { 
            // DELETE on the instance path removes just this instance; a 404 surfaces as
            // RegistrationNotFoundException.
            string apiAddr = GetServiceRegistryApiAddr("apps/{appID}/{instanceID}", svcInfo);
            DoHttpCall(svcInfo, apiAddr, "DELETE").Wait();
        }
        public override void SendHeartBeatFor(ServiceRegistryInstanceInfo svcInfo)
        { 
            // The heartbeat is an empty PUT on the instance path. A 404 means the registry no
            // longer holds the instance. Wait then throws the RegistrationNotFoundException
            // wrapped in an AggregateException, which is why the manager's heartbeat also checks
            // InnerException.
            string apiAddr = GetServiceRegistryApiAddr("apps/{appID}/{instanceID}", svcInfo); 
            DoHttpCall(svcInfo, apiAddr, "PUT").Wait();
        }
        /// <summary>
        /// Gets the registered services queried by queryType from the service registry provider. Use filterData to send more specific data dependency
        /// </summary>
        /// <param name="queryType"></param>
        /// <param name="filterData"></param>
        /// <returns>the registered services as JSON, or the raw response if it is not XML</returns>
        public override System.Object GetAllRegisteredServices(ServiceRegistryQueryEnum queryType, ServiceRegistryInstanceInfo filterData)
        {
            string apiAddr;

            // Maps the query kind to a path template. Any value not listed, including a VIP query,
            // falls through to vips/{vipAddress}. DoHttpCall fills the placeholders from
            // filterData.
            if (queryType == ServiceRegistryQueryEnum.AllApps) apiAddr = "apps";
            else if (queryType == ServiceRegistryQueryEnum.SpecificApp) apiAddr = "apps/{appID}";
            else if (queryType == ServiceRegistryQueryEnum.SpecificAppInstance) apiAddr = "apps/{appID}/{instanceID}";
            else if (queryType == ServiceRegistryQueryEnum.SpecificSecureVipInstance) apiAddr = "svips/{svipAddress}";
            else apiAddr = "vips/{vipAddress}";
            // GET adds no Accept header, so the response format is left to the server.
            var resultTask = DoHttpCall(filterData, apiAddr, "GET");
            resultTask.Wait();
            var results = resultTask.Result;
            // Reached only on 200 or 204, because DoHttpCall throws otherwise. A body that parses
            // as XML is converted to JSON. An empty or non-XML body makes Parse throw and is
            // returned unchanged.
            try
            {  
                var values = XDocument.Parse(results);
                return NSerializer.JSONSimple.Serialize(values);
            }
            catch { return results; };
        }
        /// <summary>
        /// Turns on service in Provider (UP only means that service instance is being set to be instructed to start receive request)
        /// </summary>
        /// <param name="svcInfo"></param>
        public override void TurnOnServiceInstance(ServiceRegistryInstanceInfo svcInfo)
        { 
            // The status change is a PUT with the value in the query string;
            // TurnOffServiceInstance sends OUT_OF_SERVICE the same way.
            string apiAddr = GetServiceRegistryApiAddr("apps/{appID}/{instanceID}/status?value=UP", svcInfo);
            DoHttpCall(svcInfo, apiAddr, "PUT").Wait();
        }
        /// <summary>
        /// Turns off service in provider (OUT_OF_SERVICE only means that service instance is being set to be instructed to stop receive request)
        /// </summary>
        /// <param name="svcInfo"></param>
        public override void TurnOffServiceInstance(ServiceRegistryInstanceInfo svcInfo)
        { 
            string apiAddr = GetServiceRegistryApiAddr("apps/{appID}/{instanceID}/status?value=OUT_OF_SERVICE", svcInfo);
            DoHttpCall(svcInfo, apiAddr, "PUT").Wait();
        }
        /// <summary>
        /// Updates service metadata in provider registry. The meaning of metadata is provider dependend. For example it could be usesd for providing additional meta informations for the service consumer.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="svcInfo"></param>
        public override void UpdateMetadata(string key, string value, ServiceRegistryInstanceInfo svcInfo)
        {  
            // The key and value are URL-encoded into the query string.
            string apiAddr = GetServiceRegistryApiAddr("apps/{appID}/{instanceID}/metadata?"+WebUtility.UrlEncode(key)+"="+WebUtility.UrlEncode(value), svcInfo);
            // Each call sets one key, so several metadata entries need several calls.
            DoHttpCall(svcInfo, apiAddr, "PUT").Wait();
        }
        public override string GetProviderName()
        {
            return "Eureka";
        }
        private string GetServiceRegistryBaseAddr()
        {
            // Ensures a trailing slash on the base address. Under standard URI resolution, a
            // relative path such as apps/X would otherwise replace the base's last segment instead
            // of being appended to it.
            var baseAddr = _settings.ServiceRegistryAddr;
            baseAddr  = baseAddr.EndsWith("/")?baseAddr:baseAddr+"/";
            return baseAddr;
        }
        private string GetServiceRegistryApiAddr(string rawApiAddr, ServiceRegistryInstanceInfo svcInfo)
        {
            // Plain string replacement inserts values verbatim. A template without a given
            // placeholder is left unchanged by that step.
            rawApiAddr = rawApiAddr.Replace("{appID}", svcInfo.AppName);
            rawApiAddr = rawApiAddr.Replace("{instanceID}", svcInfo.InstanceId);
            rawApiAddr = rawApiAddr.Replace("{vipAddress}", svcInfo.VipAddress);
            rawApiAddr = rawApiAddr.Replace("{svipAddress}", svcInfo.SVipAddress);
            return rawApiAddr;
        }
        private async Task<string> DoHttpCall(ServiceRegistryInstanceInfo svcInfo, string apiPath, string operation)
        {
            // Each call creates a new HttpClient and disposes it at the end of the using block, so
            // no client state carries over between calls.
            using (HttpClient client = new HttpClient())
            {
                var contentType = "application/xml";
                client.BaseAddress = new Uri(GetServiceRegistryBaseAddr());
                // Accept is cleared and then set per verb: XML for POST, DELETE and PUT, nothing
                // for GET.
                client.DefaultRequestHeaders.Accept.Clear();

                // Paths already filled by callers have no placeholders left and pass through
                // unchanged. Raw templates from GetAllRegisteredServices are filled here.
                apiPath = GetServiceRegistryApiAddr(apiPath, svcInfo);
                HttpResponseMessage response = null;
                switch (operation)
                {
                    case "POST":
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                        // Only POST carries a body: the XML registration document, encoded as
                        // UTF-8.
                        var postContent = new StringContent(BindSvcInfoToPostData(postData, svcInfo), Encoding.UTF8, contentType);
                        response = await client.PostAsync(apiPath, postContent).ConfigureAwait(false);
                        break;
                    case "DELETE":
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                        response = await client.DeleteAsync(apiPath).ConfigureAwait(false);
                        break;
                    case "PUT":
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                        // PUT sends an empty body because all its data travels in the path and
                        // query string.
                        response = await client.PutAsync(apiPath, new StringContent(string.Empty)).ConfigureAwait(false);
                        break;
                    case "GET":
                        response = await client.GetAsync(apiPath).ConfigureAwait(false);
                        break;
                    default:
                        break;
                }
                // The body is read before the status check so that error messages can include it.
                string result  = await response.Content.ReadAsStringAsync().ConfigureAwait(false); 
                // 200 and 204 succeed. A 500, for example, throws
                // ServiceRegistryOperationException with the message "(Http:InternalServerError) "
                // followed by the body.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.NotFound )
                    throw new ServiceRegistryOperationException("(Http:" + response.StatusCode + ") " + result); 
                // A 404 gets its own exception type so that callers can tell a missing
                // registration from other failures.
                if (response.StatusCode == HttpStatusCode.NotFound) throw new RegistrationNotFoundException();
                return result;
            }
        }
        /// <summary>
        /// Port, SecurePort and the eviction duration are formatted with ToString. The eviction
        /// duration comes from the settings, not from svcInfo. Text values are XML-escaped.
        /// </summary>
        private string BindSvcInfoToPostData(string postData, ServiceRegistryInstanceInfo svcInfo)
        {
           // Text values pass through SecurityElement.Escape, so an app name of a&b is inserted as
           // a&amp;b and the body stays well-formed XML. Numeric values need no escaping.
           postData = postData.Replace("{instanceId}", SecurityElement.Escape(svcInfo.InstanceId))
                               .Replace("{hostName}", SecurityElement.Escape(svcInfo.HostName))
                               .Replace("{instanceType}", SecurityElement.Escape(svcInfo.DatacenterInstanceType))
                               .Replace("{healthCheckUrl}", SecurityElement.Escape(svcInfo.HealthCheckUrl))
                               .Replace("{homePageUrl}", SecurityElement.Escape(svcInfo.HomePageUrl))
                               .Replace("{ipAddr}", SecurityElement.Escape(svcInfo.IpAddr))
                               .Replace("{port}", svcInfo.Port.ToString())
                               .Replace("{statusPageUrl}", SecurityElement.Escape(svcInfo.StatusPageUrl))
                               .Replace("{securePort}", svcInfo.SecurePort.ToString())
                               .Replace("{appID}", SecurityElement.Escape(svcInfo.AppName))
                               .Replace("{vipAddress}", SecurityElement.Escape(svcInfo.VipAddress))
                               .Replace("{svipAddress}", SecurityElement.Escape(svcInfo.SVipAddress))
                               .Replace("{evictionDurationInSecs}", _settings.EvictionDurationInSecs.ToString());
           return postData;
        }
    }
}
