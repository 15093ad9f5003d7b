// Stand-in for a Eureka service registry server (outside server, not available here): a loopback HTTP
// server that keeps registrations in memory and answers the calls EurekaServiceRegistryProvider makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace EurekaServer
{
    public class EurekaRegistryServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, XElement> _instances = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serves http://127.0.0.1:port/eureka/ (the registry address to give the provider).
        /// </summary>
        public EurekaRegistryServer(int port)
        {
            Address = "http://127.0.0.1:" + port + "/eureka/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Address { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    string body;
                    var status = Answer(context.Request, out body);
                    context.Response.StatusCode = (int)status;
                    var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                    // Always XML, whatever the Accept header asks for; a Eureka server also
                    // answers in JSON when the client requests it.
                    context.Response.ContentType = "application/xml";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    Console.WriteLine("Eureka stand-in: bad request: " + ex.Message);
                }

                context.Response.Close();
            }
        }

        private HttpStatusCode Answer(HttpListenerRequest request, out string body)
        {
            body = null;
            var path = request.Url.AbsolutePath.Substring("/eureka/".Length).Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Console.WriteLine("Eureka stand-in: {0} {1}", request.HttpMethod, request.Url.PathAndQuery);

            lock (_instances)
            {
                if (request.HttpMethod == "POST" && path.Length == 2 && path[0] == "apps")
                {
                    var instance = XElement.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    instance.Element("app").Value = path[1];
                    Renew(instance);
                    _instances[Key(path[1], instance.Element("instanceId").Value)] = instance;
                    return HttpStatusCode.NoContent;
                }

                if (request.HttpMethod == "GET" && (path[0] == "vips" || path[0] == "svips"))
                {
                    var element = path[0] == "vips" ? "vipAddress" : "secureVipAddress";
                    body = Applications(_instances.Values.Where(i => (string)i.Element(element) == path[1])).ToString();
                    return HttpStatusCode.OK;
                }

                if (request.HttpMethod == "GET" && path.Length <= 2)
                {
                    var found = _instances.Values.Where(i => path.Length == 1 || string.Equals((string)i.Element("app"), path[1], StringComparison.OrdinalIgnoreCase)).ToList();
                    body = Applications(found).ToString();
                    return path.Length == 1 || found.Any() ? HttpStatusCode.OK : HttpStatusCode.NotFound;
                }

                XElement held;
                if (path.Length < 3 || path[0] != "apps" || !_instances.TryGetValue(Key(path[1], path[2]), out held))
                {
                    return HttpStatusCode.NotFound;
                }

                if (request.HttpMethod == "GET")
                {
                    body = held.ToString();
                }
                else if (request.HttpMethod == "DELETE")
                {
                    // A DELETE on .../status also lands here and removes the whole instance,
                    // whereas a Eureka server removes only the status override.
                    _instances.Remove(Key(path[1], path[2]));
                }
                else if (path.Length == 3)
                {
                    Renew(held);
                }
                else if (path[3] == "status")
                {
                    held.SetElementValue("status", request.QueryString["value"]);
                }
                else
                {
                    foreach (string key in request.QueryString)
                    {
                        held.Element("metadata").SetElementValue(key, request.QueryString[key]);
                    }
                }

                return HttpStatusCode.OK;
            }
        }

        private static string Key(string app, string instanceId)
        {
            return app + "/" + instanceId;
        }

        /// <summary>
        /// Only stamps the renewal time. Nothing here evicts instances that stop renewing, unlike a
        /// Eureka server, which drops leases that expire.
        /// </summary>
        private static void Renew(XElement instance)
        {
            var lease = instance.Element("leaseInfo") ?? new XElement("leaseInfo");
            if (lease.Parent == null)
            {
                instance.Add(lease);
            }

            lease.SetElementValue("lastRenewalTimestamp", DateTime.UtcNow.Ticks);
        }

        private static XElement Applications(IEnumerable<XElement> instances)
        {
            return new XElement("applications", instances.GroupBy(i => ((string)i.Element("app")).ToUpperInvariant())
                .Select(g => new XElement("application", new XElement("name", g.Key), g)));
        }
    }
}
