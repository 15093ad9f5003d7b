/*
 * SOAP message inspector that reads and writes plain string message headers in the empty namespace
 * for the base class.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZENMETRA.Platform.Services.Hosting.Inspectors.Bases;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    public class NServiceMessageInspector : NServiceMessageInspectorBase
    {
        public NServiceMessageInspector(SetContextInfoDelegate contextInfoMethod)
            : base(contextInfoMethod)
        { }

        protected override string FromHeader(string key)
        {
            int index = OperationContext.Current.IncomingMessageHeaders.FindHeader(key, string.Empty);
            // FindHeader returns -1 when the header is absent; the null returned then counts as no
            // Lang header in the base class.
            if (index > -1)
            {
                return OperationContext.Current.IncomingMessageHeaders.GetHeader<String>(index);
            }
            return null;
        }

        protected override void AddToHeader(string key, string value)
        {
            OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(key, string.Empty, value));
        }
    }
}
