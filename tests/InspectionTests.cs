/*
 * Runs the authorization, parameter and message inspectors inside real calls: ProbeService and
 * TcpProbeService construct them within an operation and report what they decided, and each test
 * gets a fresh web host serving ProbeService. Each test registers an OAuth identity for a token
 * and sends headers through Loopback. The JSON string each operation returns is decoded and split
 * on '|' to check allowance, status codes, the result header, culture, correlation, user and
 * security info. IsSecureApp is checked directly on a MethodInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Threading;
using Newtonsoft.Json;
using Xunit;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Utils.Process;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Inspectors;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Enums;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    [ServiceContract]
    public interface IProbeService : INRestService
    {
        [OperationContract]
        [WebGet(UriTemplate = "auth?as={name}", ResponseFormat = WebMessageFormat.Json)]
        string Auth(string name);

        [OperationContract]
        [WebGet(UriTemplate = "who", ResponseFormat = WebMessageFormat.Json)]
        string Who();

        [OperationContract]
        [WebGet(UriTemplate = "reply", ResponseFormat = WebMessageFormat.Json)]
        string Reply();
    }

    /// <summary>
    /// Runs the inspectors' entry points inside a live call, as the dispatcher would (Mono's does not).
    /// </summary>
    [EnableProcessInfoForLog]
    public class ProbeService : NRestService, IProbeService
    {
        public string Auth(string name)
        {
            var context = OperationContext.Current;
            // Sets the operation name the inspector checks, so this one endpoint can probe
            // Checked, Unchecked or the names the inspector lets through.
            context.IncomingMessageProperties["HttpOperationName"] = name;
            var message = context.RequestContext.RequestMessage;
            // Returns true or false and sets the response status and the AuthenticationResult
            // header read back below.
            var allowed = new NServiceAuthorizationWebInspector(true, true).CheckAccess(context, ref message);
            var response = WebOperationContext.Current.OutgoingResponse;
            // Gives allowed|status|decoded result header; a missing header becomes an empty
            // string, as the exempt names in the first test show.
            return allowed + "|" + response.StatusCode + "|" + Uri.UnescapeDataString(response.Headers["AuthenticationResult"] ?? "");
        }

        /// <summary>
        /// Probed by name: lacking the disable attributes, a call to it without a token is refused.
        /// </summary>
        public void Checked()
        {
        }

        /// <summary>
        /// Both attributes exempt this name, so the inspector lets it through without a token,
        /// reporting IsAuthenticated false.
        /// </summary>
        [DisableCheckAuthorized]
        [DisableCheckSecureApp]
        public void Unchecked()
        {
        }

        public string Who()
        {
            OAuthIdentityResult user;
            var security = GetSecurityInfo(out user);
            // Joins culture, process id, correlation id, token, user and the four security fields,
            // so one call reports everything the request headers set.
            return string.Join("|", Thread.CurrentThread.CurrentUICulture.Name, NSingleton<NProcess>.Instance().Provider.ProcessId, GetCorrelationId(), GetToken(),
                GetUserInfo().UserId, security.SourceType, security.SecurityId, security.SecuritySecret, security.RedirectUri);
        }

        public string Reply()
        {
            var response = WebOperationContext.Current.OutgoingResponse;
            var inspector = new NServiceParameterWebInspector();
            var statuses = new List<HttpStatusCode>();
            // The recorded statuses go: after BeforeCall InternalServerError, then after AfterCall
            // with Exception InternalServerError, with ERROR OK, and with a null result OK.
            inspector.BeforeCall("Reply", null);
            statuses.Add(response.StatusCode);
            foreach (var result in new object[] { new NServiceCallResult(NServiceCallStatus.Exception, "x"), new NServiceCallResult(NServiceCallStatus.ERROR, "y"), null })
            {
                inspector.AfterCall("Reply", null, result, null);
                statuses.Add(response.StatusCode);
            }

            Message reply = null;
            // With a null reply the inspector still adds the CORS headers; Allow-Methods comes
            // back filled only for the OPTIONS request.
            new NServiceMessageWebInspector(null).BeforeSendReply(ref reply, null);
            return string.Join("|", statuses) + "|" + response.Headers["Access-Control-Allow-Origin"] + "|" + response.Headers["Access-Control-Allow-Methods"] + "|" + response.StatusCode;
        }
    }

    [ServiceContract]
    public interface ITcpProbeService : INService
    {
        [OperationContract]
        string Check();
    }

    public class TcpProbeService : NService, ITcpProbeService
    {
        public string Check()
        {
            var context = OperationContext.Current;
            Message message = null;
            // The token comes from the incoming Token header, and the result is written to an
            // outgoing AuthenticationResult header that is read back here.
            var allowed = new NServiceAuthorizationInspector(true, true).CheckAccess(context, ref message);
            return allowed + "|" + context.OutgoingMessageHeaders.GetHeader<string>("AuthenticationResult", string.Empty);
        }
    }

    public class InspectionTests : IDisposable
    {
        /// <summary>
        /// Shared by all tests: App is the identity's app security id, and Secret is the app secret
        /// used by IsSecureApp and the header security info.
        /// </summary>
        private static readonly Guid App = Guid.NewGuid(), Secret = Guid.NewGuid();
        private readonly string _address = "http://127.0.0.1:" + Loopback.FreePort() + "/Probe/api";
        private readonly WebServiceHost _host;

        public InspectionTests()
        {
            // Registers the token before each test so Token or Bearer headers resolve to an
            // authorized identity under App.
            OAuthIdentityManager.AddIdentity("tok-1", new OAuthIdentityResult { IsAuthorized = true, UserId = "ayse", AppSecurityId = App, ResultType = OAuthResultType.GENERIC_SUCCESS });
            _host = RestStarterTests.OpenWebHost<ProbeService, IProbeService>(_address);
        }

        public void Dispose()
        {
            _host.Close();
        }

        private string Call(HttpMethod method, string path, params string[] headers)
        {
            // Each operation returns a string serialized as JSON, so the body is deserialized back
            // to that string.
            return JsonConvert.DeserializeObject<string>(Loopback.Send(method, _address + path, headers).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void WebAuthorizationRefusesUncheckedCallersAndPassesAuthorizedOnes()
        {
            // No token is refused; with a token the call is allowed; Unchecked passes
            // unauthenticated; swagger, testconnection and OPTIONS pass with no result header at
            // all.
            Assert.Equal("False|Unauthorized|{\"IsAuthenticated\":false,\"ResultType\":1,\"ResultMessage\":\"Service Base: Invocation parameters must contain Security info\",\"AccessToken\":null}", Call(HttpMethod.Get, "/auth?as=Checked"));
            Assert.StartsWith("True|BadRequest|{\"IsAuthenticated\":true", Call(HttpMethod.Get, "/auth?as=Checked", "Token", "tok-1"));
            Assert.StartsWith("True|BadRequest|{\"IsAuthenticated\":false", Call(HttpMethod.Get, "/auth?as=Unchecked"));
            Assert.Equal("True|BadRequest|", Call(HttpMethod.Get, "/auth?as=GetSwaggerJSon"));
            Assert.Equal("True|BadRequest|", Call(HttpMethod.Get, "/auth?as=testconnection"));
            Assert.Equal("True|BadRequest|", Call(new HttpMethod("OPTIONS"), "/auth?as=Checked"));
        }

        [Fact]
        public void SoapAuthorizationReadsTheTokenHeaderAndWritesTheResultHeader()
        {
            var address = "net.tcp://127.0.0.1:" + Loopback.FreePort() + "/Probe";
            var host = new ServiceHost(typeof(TcpProbeService), new Uri(address));
            host.AddServiceEndpoint(typeof(ITcpProbeService), NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false), "");
            host.Open();
            var factory = new ChannelFactory<ITcpProbeService>(NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false), address);
            try
            {
                var channel = factory.CreateChannel();
                // Without a Token header the call is refused; inside the scope the header is added
                // to the next outgoing message only.
                Assert.StartsWith("False|{\"IsAuthenticated\":false", channel.Check());
                using (new OperationContextScope((IContextChannel)channel))
                {
                    OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("Token", string.Empty, "tok-1"));
                    Assert.StartsWith("True|{\"IsAuthenticated\":true", channel.Check());
                }
            }
            finally
            {
                factory.Abort();
                host.Close();
            }
        }

        [Fact]
        public void IsSecureAppChecksTheAppAndItsSecurityIds()
        {
            var other = Guid.NewGuid();
            OAuthIdentityManager.AddApp(App, Secret);
            OAuthIdentityManager.AddApp(other, Secret);
            // Pay lists only App among its security ids.
            var method = new Inspectors.Bases.MethodInfo("Pay") { SecurityIds = new List<Guid> { App } };
            Func<OAuthSecurityInfoSourceType, Guid, bool> secure = (source, app) =>
            {
                string message;
                return method.IsSecureApp(new OAuthSecurityInfoResult { SourceType = source, SecurityId = app, SecuritySecret = Secret }, out message);
            };

            // Sender attribute and token provider sources pass only with App; a parameter header
            // with a registered but unlisted app fails; NotFound and InvalidRequest fail even with
            // App.
            Assert.True(secure(OAuthSecurityInfoSourceType.FromSenderAttr, App));
            Assert.False(secure(OAuthSecurityInfoSourceType.FromSenderAttr, other));
            Assert.False(secure(OAuthSecurityInfoSourceType.ParameterHeader, other));
            Assert.True(secure(OAuthSecurityInfoSourceType.OAuthTokenProvider, App));
            Assert.False(secure(OAuthSecurityInfoSourceType.OAuthTokenProvider, other));
            Assert.False(secure(OAuthSecurityInfoSourceType.NotFound, App));
            Assert.False(secure(OAuthSecurityInfoSourceType.InvalidRequest, App));

            string reason;
            // An unregistered app id fails with a reason beginning ' (Unknown application', and a
            // null result fails too.
            Assert.False(method.IsSecureApp(new OAuthSecurityInfoResult { SourceType = OAuthSecurityInfoSourceType.ParameterHeader, SecurityId = Guid.NewGuid() }, out reason));
            Assert.StartsWith(" (Unknown application", reason);
            Assert.False(method.IsSecureApp(null, out reason));
        }

        [Fact]
        public void RequestHeadersSetCultureContextAndCallerInfo()
        {
            var correlation = Guid.NewGuid();
            // Lang tr becomes culture tr-TR, the process field ends with the correlation id, and
            // security info comes from the token provider with App and an empty secret and
            // redirect.
            var who = Call(HttpMethod.Get, "/who", "Lang", "tr", "Token", "tok-1", "CorrelationId", correlation.ToString()).Split('|');

            Assert.Equal("tr-TR", who[0]);
            Assert.Equal("1%ayse%0%" + correlation, who[1]);
            Assert.Equal(new[] { correlation.ToString(), "tok-1", "ayse", "OAuthTokenProvider", App.ToString(), "", "" }, who.Skip(2));
        }

        [Fact]
        public void SecurityInfoComesFromHeadersBeforeTheToken()
        {
            var id = Guid.NewGuid();
            // AuthenticationSecurityInfo carries id|secret|redirect and takes precedence over the
            // bearer token's app, while the token and user still come from the bearer.
            var who = Call(HttpMethod.Get, "/who", "Authorization", "Bearer tok-1", "AuthenticationSecurityInfo", id + "|" + Secret + "|http://127.0.0.1/back").Split('|');
            Assert.Equal(new[] { "tok-1", "ayse", "ParameterHeader", id.ToString(), Secret.ToString(), "http://127.0.0.1/back" }, who.Skip(3));

            // With no token header, OnGetToken supplies the token; client_id gives the security
            // id, and a client_secret that is not a Guid comes back empty.
            OAuthIdentityManager.OnGetToken = () => new OAuthTokenResult { AccessToken = "from-handler" };
            try
            {
                who = Call(HttpMethod.Get, "/who", "client_id", id.ToString(), "client_secret", "not-a-guid", "IdentityInfo", "{\"UserId\":\"mehmet\",\"IsAuthorized\":true}").Split('|');
            }
            finally
            {
                OAuthIdentityManager.OnGetToken = null;
            }

            // The IdentityInfo header is not trusted: the user comes from the token alone.
            Assert.Equal(new[] { "from-handler", "", "ParameterHeader", id.ToString(), "", "" }, who.Skip(3));
        }

        [Fact]
        public void ReplyGetsCorsHeadersPreflightGets200AndParameterStatusesFollowTheResult()
        {
            // Over GET the statuses run InternalServerError, InternalServerError, OK, OK, then
            // Allow-Origin *, an empty Allow-Methods and a final OK; over OPTIONS Allow-Methods is
            // filled in.
            Assert.Equal("InternalServerError|InternalServerError|OK|OK|*||OK", Call(HttpMethod.Get, "/reply"));
            Assert.EndsWith("|*|GET, POST, PUT, OPTIONS, DELETE|OK", Call(new HttpMethod("OPTIONS"), "/reply"));
        }
    }
}
