/*
 * Registers this service as a listener for dependency changes on a remote REST endpoint, then logs
 * whether that worked. DoRestOperation builds a RestSubscriptionInfo from the caller's callback
 * parameters, this service's own base address and one fixed PUT callback route. It serializes that
 * to JSON and passes it to CallRestService. CallRestService sends the body and headers through one
 * shared client and blocks until the response arrives. A failed call is logged and repeated by
 * recursion until the retry budget is used up.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;

using ZENMETRA.Platform.Services.Client.Rest;
using ZENMETRA.Platform.Services.Client.Rest.Request;
using ZENMETRA.Platform.Services.Client.Rest.Response;

using System.Threading.Tasks;
using ZENMETRA.DAL.Dependency.Base;

namespace ZENMETRA.Platform.Services.Hosting.Execution {
    internal class GenericDependencyRestUtils {
        /// <summary>
        /// JSON body of the subscription: what the remote side should call back, and where and how.
        /// </summary>
        internal class RestSubscriptionInfo {
            public IGenericDependencyCallBack parameters { get; set; }
            public string callbackBaseAddr { get; set; }
            public List<CallbackEndpointInfo> callbackEndpoints { get; set; }

            internal class CallbackEndpointInfo {
                public string httpMethodType { get; set; }
                public string callbackApiAddr { get; set; }
            }
        }

        /// <summary>
        /// One static client is shared by every call in the process.
        /// </summary>
        static RestServiceClient _restClient = new RestServiceClient();

        internal static void DoRestOperation(IGenericDependencyCallBack callBack, HttpMethod methodType,string selfRestBaseAddr, string endpointUrl, Dictionary<string, List<string>> headerDictionary, int retryCount=2) {
            var subscriptionBody = new RestSubscriptionInfo()
              {
                  callbackBaseAddr = selfRestBaseAddr,
                  callbackEndpoints = new List<RestSubscriptionInfo.CallbackEndpointInfo>() { 
                                        new RestSubscriptionInfo.CallbackEndpointInfo(){
                                            // The braces are sent as literal text; this code does
                                            // not fill them in.
                                            callbackApiAddr = "/api/dependency/changeoccured/{operationtype}/table/{table}",
                                            httpMethodType = HttpMethod.Put.Method
                                        }
                                    },
                  parameters = callBack
              };

            var stringContentJson = NSerializer.JSONSimple.Serialize(subscriptionBody);
            var response = CallRestService(endpointUrl, methodType, stringContentJson, headerDictionary);

            // Each retry recurses with one less retry; the default of 2 allows up to three
            // attempts (retryCount 2, 1, 0) before giving up.
            if (!response.HasSucceeded && retryCount > 0) {
                NSingleton<NTrace>.Instance().Error(String.Format("An error occured on GenericDependency remote rest operation, operation will be retried; Endpoint:{0} HttpStatus:{1} Details:{2}", endpointUrl, response.ResponseHttpStatus, response.Error));
                DoRestOperation(callBack, methodType, selfRestBaseAddr, endpointUrl, headerDictionary, retryCount - 1);
                return;
            } else if (!response.HasSucceeded && retryCount <= 0) {
                NSingleton<NTrace>.Instance().Error(String.Format("An error occured on GenericDependency remote rest operation, Endpoint:{0} HttpStatus:{1} Details:{2}", endpointUrl, response.ResponseHttpStatus, response.Error));
                return;
            } else if (response.HasSucceeded) {
                NSingleton<NTrace>.Instance().Info(String.Format("GenericDependency remote rest operation is successfull for {0}", endpointUrl));
            }
        }

        private static RestServiceCallResponse CallRestService(string url, HttpMethod methodType, string stringContentJson, Dictionary<string, List<string>> headerDictionary) {
            StringContent stringContent = null;
            // A request body is attached only when serialization produced text; otherwise the
            // request goes out without content.
            if (stringContentJson.Assigned()) {
                stringContent = new StringContent(stringContentJson, System.Text.UnicodeEncoding.UTF8, "application/json");
            }

            // A missing header dictionary is replaced by an empty one, so the request parameter
            // always receives a dictionary.
            var headers = headerDictionary.Assigned() ? headerDictionary : new Dictionary<string, List<string>>();

            var param = new RestRequestParameter(url: url, methodType:methodType, content: stringContent, headers: headers);

            RestServiceCallResponse serviceResponse = null;

            // The async call runs on a pool thread and is waited on there, and the caller then
            // waits on this outer task, so the method is fully synchronous.
            var callTask = Task.Run(() => {
                var task = _restClient.CallRestServiceAsync<string>(param);
                task.Wait();

                serviceResponse = task.Result;
            });

            callTask.Wait();
            
            return serviceResponse;
        }
    }
}
