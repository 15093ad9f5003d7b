/*
 * Turns an unhandled error in a REST call into a JSON body instead of a SOAP fault. Tracing and
 * the registration as error handler are inherited; only ProvideFault is replaced.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Platform.Services.Client.SharedTypes;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    /// <summary>
    /// REST variant: the error is answered with HTTP 500 and a JSON NServiceCallResult whose status
    /// is Exception.
    /// </summary>
    public class NRestServiceErrorBehaviour : NServiceErrorBehaviour
    {
        public override void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Text is the base exception's message; the full error.ToString(), with stack trace,
            // goes into the detail only when IncludeExceptionDetails is set, otherwise the detail
            // is null.
            var result = new NServiceCallResult(NServiceCallStatus.Exception, NTraceUtils.GetBaseExceptionMessage(error), IncludeExceptionDetails ? error.ToString() : null);

            fault = Message.CreateMessage(version, null, result, new DataContractJsonSerializer(typeof(NServiceCallResult)));
            // Makes the web encoder write the body as JSON rather than the default XML.
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));

            // Without this property the reply would not carry the 500 status, and the client could
            // not tell the failure from the status line.
            var response = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.InternalServerError };
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }
    }
}
