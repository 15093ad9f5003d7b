/*
 * Shared helpers for the tests. Loopback finds free ports, polls conditions and sends single HTTP
 * requests. TraceCapture redirects the console so tests can read the trace output. RecordingServer
 * is a minimal HTTP listener with scripted answers, and DescriptionHost keeps system endpoints in
 * a host's description. Parallel test runs are turned off for the assembly; TraceCapture swaps the
 * process-wide Console.Out, which concurrent tests would share.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    internal static class Loopback
    {
        public static int FreePort()
        {
            // Port 0 asks the system for any free port, which is read back from the bound endpoint
            // and released before returning.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // Checks before each sleep, so a condition that is already true returns at once;
            // otherwise it polls every 50 ms and fails through Assert once the deadline passes.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        public static HttpResponseMessage Send(HttpMethod method, string url, params string[] headers)
        {
            var request = new HttpRequestMessage(method, url);
            // Headers come as alternating names and values, e.g. "A", "1", "B", "2" adds A: 1 and
            // B: 2, without format checks.
            for (var i = 0; i < headers.Length; i += 2)
            {
                request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            }

            using (var client = new HttpClient())
            {
                return client.SendAsync(request).GetAwaiter().GetResult();
            }
        }
    }

    /// <summary>
    /// Collects what NTrace writes to the console while it is alive.
    /// </summary>
    internal sealed class TraceCapture : IDisposable
    {
        private readonly StringWriter _writer = new StringWriter();
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the writer in place
        /// before the swap and Dispose can restore it.
        /// </summary>
        private readonly TextWriter _previous = Console.Out;

        public TraceCapture()
        {
            // Synchronized because trace output may come from timer or service threads while the
            // test reads Text.
            Console.SetOut(TextWriter.Synchronized(_writer));
        }

        public string Text
        {
            get { return _writer.ToString(); }
        }

        public void Dispose()
        {
            Console.SetOut(_previous);
        }
    }

    /// <summary>
    /// A loopback HTTP server that records each request and answers with Status and Body.
    /// </summary>
    internal sealed class RecordingServer : IDisposable
    {
        public class Request
        {
            public string Method, PathAndQuery, Body;
            public NameValueCollection Headers;
        }

        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Added to under a lock and copied under the same lock by Received, because the serving
        /// thread writes while tests read.
        /// </summary>
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// Read for each request, so tests can change Status and Body between calls to script the
        /// answers.
        /// </summary>
        public int Status = 200;
        public string Body = string.Empty;

        public RecordingServer()
        {
            Url = "http://127.0.0.1:" + Loopback.FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so a server left running does not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public Request[] Received
        {
            get { lock (Requests) { return Requests.ToArray(); } }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives; once the listener is closed this throws, and
                    // the catch ends the thread.
                    var context = _listener.GetContext();
                    var request = new Request
                    {
                        Method = context.Request.HttpMethod,
                        PathAndQuery = context.Request.Url.PathAndQuery,
                        Body = new StreamReader(context.Request.InputStream).ReadToEnd(),
                        Headers = context.Request.Headers
                    };
                    lock (Requests)
                    {
                        Requests.Add(request);
                    }

                    context.Response.StatusCode = Status;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(Body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// Mono's ServiceHost refuses to add a UDP discovery endpoint at all; this one keeps such system
    /// endpoints in its description, so that the host a starter builds can be read before Open.
    /// </summary>
    public class DescriptionHost : ServiceHost
    {
        public DescriptionHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
        }

        public override void AddServiceEndpoint(ServiceEndpoint endpoint)
        {
            // System endpoints such as UDP discovery go straight into the description instead of
            // through the base method; every other endpoint takes the normal path.
            if (endpoint.IsSystemEndpoint)
            {
                Description.Endpoints.Add(endpoint);
            }
            else
            {
                base.AddServiceEndpoint(endpoint);
            }
        }
    }
}
