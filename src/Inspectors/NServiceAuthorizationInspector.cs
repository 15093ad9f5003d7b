/*
 * SOAP variant of the authorization inspector. The operation name comes from the message Action,
 * and the authentication result goes back as a JSON message header in the empty namespace. A
 * denial changes nothing in the response, so the refusal rests on CheckAccess returning false.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Hosting.Inspectors.Bases;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    internal class NServiceAuthorizationInspector : NServiceAuthorizationInspectorBase
    {
        public NServiceAuthorizationInspector(bool authorizedService, bool checkSecurityInfo)
            : base(authorizedService, checkSecurityInfo)
        {
            
        }

        protected override void AddToHeader(string key, object value)
        {
            // A null key or value adds no header.
            if (value.NotAssigned() || key.NotAssigned())
                return;

            String valueAsString = NSerializer.JSONSimple.Serialize(value);
            OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(key, string.Empty, valueAsString));
        }

        protected override string GetOperation()
        {
            return OperationContext.Current.IncomingMessageHeaders.Action;
        }

        protected override void SetUnauthorizedResult()
        { }
    }
}
