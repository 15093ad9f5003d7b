// Stand-in for ZENMETRA.Platform.Services.Client.Rest (the platform's REST client, not available here).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ZENMETRA.Platform.Services.Client.Rest.Request;
using ZENMETRA.Platform.Services.Client.Rest.Response;

namespace ZENMETRA.Platform.Services.Client.Rest.Request
{
    public class RestRequestParameter
    {
        public RestRequestParameter(string url, HttpMethod methodType, HttpContent content, Dictionary<string, List<string>> headers)
        {
            Url = url;
            MethodType = methodType;
            Content = content;
            Headers = headers;
        }

        public string Url { get; }
        public HttpMethod MethodType { get; }
        public HttpContent Content { get; }
        public Dictionary<string, List<string>> Headers { get; }
    }
}

namespace ZENMETRA.Platform.Services.Client.Rest.Response
{
    public class RestServiceCallResponse
    {
        public bool HasSucceeded { get; set; }
        public HttpStatusCode? ResponseHttpStatus { get; set; }
        public string Error { get; set; }
    }
}

namespace ZENMETRA.Platform.Services.Client.Rest
{
    public class RestServiceClient
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Sends the request; an error status or a failed connection comes back with HasSucceeded
        /// false and the reason in Error, not as a throw.
        /// </summary>
        public async Task<RestServiceCallResponse> CallRestServiceAsync<T>(RestRequestParameter parameter)
        {
            var request = new HttpRequestMessage(parameter.MethodType, parameter.Url) { Content = parameter.Content };
            foreach (var header in parameter.Headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            try
            {
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new RestServiceCallResponse
                    {
                        HasSucceeded = response.IsSuccessStatusCode,
                        ResponseHttpStatus = response.StatusCode,
                        Error = response.IsSuccessStatusCode ? null : body
                    };
                }
            }
            catch (Exception ex)
            {
                return new RestServiceCallResponse { Error = ex.GetBaseException().Message };
            }
        }
    }
}
