/*
 * HTTP variant of the authorization inspector. OPTIONS requests pass unchecked, and the operation
 * name comes from the best source the request offers. The authentication result travels as a
 * URI-escaped JSON response header, and a denial sets status 401.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Hosting.Inspectors.Bases;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    internal class NServiceAuthorizationWebInspector : NServiceAuthorizationInspectorBase
    {
        public NServiceAuthorizationWebInspector(bool authorizedService, bool checkSecurityInfo)
            : base(authorizedService, checkSecurityInfo)
        {

        }

        public override bool CheckAccess(OperationContext operationContext, ref Message message)
        {
            // Returns before base.CheckAccess, so OPTIONS requests get neither the checks nor the
            // AuthenticationResult header.
            if (WebOperationContext.Current.IncomingRequest.Method == "OPTIONS")
                return true;//chain stop !

            return base.CheckAccess(operationContext, ref message);
        }

        protected override void AddToHeader(string key, object value)
        {
            if (value.NotAssigned() || key.NotAssigned())
                return;

            try
            {
                String valueAsString = NSerializer.JSONSimple.Serialize(value);
                // JSON may hold characters not allowed in a header value, so it is
                // percent-escaped; a client must unescape it before parsing.
                WebOperationContext.Current.OutgoingResponse.Headers.Add(key, Uri.EscapeDataString(valueAsString));
            }
            catch (Exception err)
            {
                // A header failure is traced but does not change the access decision.
                NTrace.Instance().Error(err);
            }
        }

        protected override string GetOperation()
        {
            if (OperationContext.Current.IncomingMessageProperties.ContainsKey("HttpOperationName") && OperationContext.Current.IncomingMessageProperties["HttpOperationName"].ToString().Assigned())
            {
                return OperationContext.Current.IncomingMessageProperties["HttpOperationName"].ToString();
            }
            else if (OperationContext.Current.IncomingMessageHeaders.Action.Assigned())
            {
                return OperationContext.Current.IncomingMessageHeaders.Action;
            }
            else if (OperationContext.Current.IncomingMessageProperties.ContainsKey("Via"))
            {
                return OperationContext.Current.IncomingMessageProperties["Via"].ToString().Split(new string[] { "/" }, StringSplitOptions.None).LastOrDefault();
            }
            return string.Empty;
        }

        protected override void SetUnauthorizedResult()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
        }
    }
}
