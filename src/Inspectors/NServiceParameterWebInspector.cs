/*
 * Sets the HTTP status of web responses through the two status hooks of the parameter inspector
 * base. A successful call gives 200 unless its return value is a call result whose status is
 * Exception, which turns it into 500. The other hook always sets 500.
 */
using System.Net;
using System.ServiceModel.Web;
using ZENMETRA.Common.Types.Interfaces;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Hosting.Inspectors.Bases;
using ZENMETRA.Platform.Services.Client.SharedTypes;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors
{
    public class NServiceParameterWebInspector : NServiceParameterInspectorBase
    {
        protected override void SetResponseStatusCodeToOK(object returnValue)
        {
            // Starts from 200 and downgrades only for a failed call result, so null or unrelated
            // return values keep 200.
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;

            // The check uses the runtime type, so a string return value fails IsAssignableFrom and
            // stays 200. A result implementing INServiceCallResult<NServiceCallStatus> with
            // CallStatus Exception ends as 500.
            if (returnValue.Assigned() && typeof(INServiceCallResult<NServiceCallStatus>).IsAssignableFrom(returnValue.GetType()))
            {
                var callResult = (INServiceCallResult<NServiceCallStatus>)returnValue;

                if (callResult.CallStatus == NServiceCallStatus.Exception)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                }
            }
        }

        protected override void SetResponseStatusCodeToInternalError()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
        }
    }
}
