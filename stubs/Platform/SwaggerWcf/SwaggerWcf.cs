// Stand-in for SwaggerWcf (an outside library that NuGet does not serve here): a Swagger 2.0 document
// of the calling service's operations, written from these attributes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using SwaggerWcf.Attributes;

namespace SwaggerWcf.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SwaggerWcfAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerWcfResponseAttribute : Attribute
    {
        public SwaggerWcfResponseAttribute(HttpStatusCode code, string description, bool emptyResponseOverride = false)
        {
            Code = code;
            Description = description;
        }

        public HttpStatusCode Code { get; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SwaggerWcfTagAttribute : Attribute
    {
        public SwaggerWcfTagAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SwaggerWcfHiddenAttribute : Attribute
    {
    }
}

namespace SwaggerWcf
{
    public class SwaggerWcfEndpoint
    {
        private readonly string _basePath;

        public SwaggerWcfEndpoint(string authorizationUrl, string basePath, string apiPath)
        {
            _basePath = basePath.TrimEnd('/') + apiPath;
        }

        /// <summary>
        /// The document of the service that is answering the current call: every web operation whose
        /// method on the service type is not hidden.
        /// </summary>
        public Stream GetSwaggerFile()
        {
            var description = OperationContext.Current.Host.Description;
            var paths = new JObject();

            foreach (var operation in description.Endpoints.SelectMany(e => e.Contract.Operations).Distinct())
            {
                var method = description.ServiceType.GetMethods().First(m => m.Name == operation.SyncMethod.Name);
                if (method.GetCustomAttribute<SwaggerWcfHiddenAttribute>() != null)
                {
                    continue;
                }

                var get = operation.SyncMethod.GetCustomAttribute<WebGetAttribute>();
                var invoke = operation.SyncMethod.GetCustomAttribute<WebInvokeAttribute>();
                var template = get != null ? get.UriTemplate : invoke != null ? invoke.UriTemplate : operation.Name;
                var path = "/" + (template ?? operation.Name).Split('?')[0];

                var responses = new JObject();
                foreach (var response in method.GetCustomAttributes<SwaggerWcfResponseAttribute>())
                {
                    responses[((int)response.Code).ToString()] = new JObject { ["description"] = response.Description };
                }

                var item = (JObject)(paths[path] ?? (paths[path] = new JObject()));
                item[(get != null ? "GET" : invoke != null && invoke.Method != null ? invoke.Method : "POST").ToLowerInvariant()] = new JObject
                {
                    ["operationId"] = operation.Name,
                    ["tags"] = new JArray(method.GetCustomAttributes<SwaggerWcfTagAttribute>().Select(t => t.Name)),
                    ["responses"] = responses
                };
            }

            // Unlike SwaggerWcf, which also lists each operation's parameters and a definitions
            // section for their types, this stub writes only paths, methods, operation ids, tags
            // and response descriptions.
            var document = new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["title"] = description.Name, ["version"] = "1.0" },
                ["basePath"] = _basePath,
                ["paths"] = paths
            };

            return new MemoryStream(Encoding.UTF8.GetBytes(document.ToString()));
        }
    }
}
