/*
 * Adapts the shared message inspector to WCF web hosting, reading and writing HTTP headers through
 * WebOperationContext.Current. Each incoming request starts with a 400 status, which stands unless
 * later code replaces it, as the parameter inspector's status methods do. On the way out, every
 * reply gets CORS headers. An OPTIONS preflight also gets the allowed headers and methods, is
 * answered with 200 and skips the base reply handling. The two header overrides make the base
 * class's header access act on the HTTP request and response.
 */
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZENMETRA.Common.Types.Interfaces;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Hosting.Inspectors.Bases;
using ZENMETRA.Platform.Services.Hosting.Resource;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    using System.ServiceModel.Web;

    public class NServiceMessageWebInspector : NServiceMessageInspectorBase
    {
        public NServiceMessageWebInspector(SetContextInfoDelegate contextInfoMethod) : base(contextInfoMethod) { }

        public override object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Set before the base runs, so unless later code overwrites the status, the reply goes
            // out as 400.
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return base.AfterReceiveRequest(ref request, channel, instanceContext);
        }
                
        public override void BeforeSendReply(ref Message reply, object correlationState)
        {
           // Added to every reply, preflight or not, so browsers on any origin can read the
           // response and its AuthenticationResult header.
           AddToHeader("Access-Control-Allow-Origin", "*");
           AddToHeader("Access-Control-Expose-Headers", "AuthenticationResult");

            // A CORS preflight only needs the allowed headers and methods, so the reply is
            // finished here and base.BeforeSendReply is not called for it.
            if (WebOperationContext.Current.IncomingRequest.Method == "OPTIONS")
            {                
                AddToHeader("Access-Control-Allow-Headers", "token, Token, lang, Lang, content-type, AuthenticationSecurityInfo, authenticationsecurityinfo, Authorization, authorization, api_key, client_id, client_secret");
                //append the Access-Control-Allow-* headers.
                AddToHeader("Access-Control-Allow-Methods", "GET, POST, PUT, OPTIONS, DELETE");
                                
                // Replaces the 400 set in AfterReceiveRequest, since a preflight never reaches an
                // operation that would set the status.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                return;
            }

            base.BeforeSendReply(ref reply, correlationState);
        }

        protected override string FromHeader(string key)
        {
            // Returns null when the request lacks the header, as the WebHeaderCollection indexer
            // does for a missing key.
            return WebOperationContext.Current.IncomingRequest.Headers[key];
        }

        protected override void AddToHeader(string key, string value)
        {
            // Adds only when NotAssigned holds for the current value, so a header that is already
            // set keeps its first value and a repeat call with the same key does not append a
            // second one.
            if (WebOperationContext.Current.OutgoingResponse.Headers[key].NotAssigned())
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add(key, value);
            }
        }

    }
}
