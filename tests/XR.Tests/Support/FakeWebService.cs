/*
 * Runs a small local HTTP service for tests. The constructor picks a free loopback port, starts an
 * HttpListener on it, and starts a background thread running Serve. Serve takes one request at a
 * time and records it in Requests. It then looks up a handler under "METHOD path" and writes back
 * that handler's Response. A request with no route gets 404, and a handler that throws gives 500
 * with the exception's message. On may add routes while Serve runs, because both lock the route
 * table. Dispose stops the listener, which makes the blocked GetContext throw and ends the serving
 * loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace XR.Tests
{
    /// <summary>
    /// The web service the program talks to, played on this machine for a test: each request is matched by
    /// method and path against the routes the test gives, and recorded. A request with no route gets 404.
    /// </summary>
    public sealed class FakeWebService : IDisposable
    {
        /// <summary>
        /// One recorded request. Path has no leading slash and no query, and Query keeps its
        /// leading "?" as Uri.Query gives it. Body is BodyBytes decoded as UTF-8.
        /// </summary>
        public sealed class Request
        {
            public string Method;
            public string Path;
            public string Query;
            public string Body;
            public byte[] BodyBytes;
            public WebHeaderCollection Headers;
        }

        public sealed class Response
        {
            public int Status = 200;
            public byte[] Body = new byte[0];
            public string ContentType = "text/plain";
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
            /// <summary>Milliseconds between the two halves of the body, as a download over a network takes a while.</summary>
            public int PauseMidBody;

            /// <summary>
            /// A null text gives an empty body, and the content type stays text/plain.
            /// </summary>
            public static Response Text(string text, int status = 200) => new Response { Status = status, Body = Encoding.UTF8.GetBytes(text ?? "") };
            public static Response Bytes(byte[] data, int status = 200) => new Response { Status = status, Body = data, ContentType = "application/octet-stream" };
        }

        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are "METHOD path" compared ignoring case, so "get experiences/X" finds a handler
        /// added as "GET Experiences/x". The test's thread and the Serve thread share this table,
        /// so every access locks it.
        /// </summary>
        readonly Dictionary<string, Func<Request, Response>> _routes = new Dictionary<string, Func<Request, Response>>(StringComparer.OrdinalIgnoreCase);
        readonly Thread _thread;

        public ConcurrentQueue<Request> Requests { get; } = new ConcurrentQueue<Request>();
        public string BaseUrl { get; }

        public FakeWebService()
        {
            // Binding to port 0 makes the OS choose a free port; the probe is stopped so that
            // HttpListener can take the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // As a background thread, a loop still blocked in GetContext does not keep the process
            // alive.
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>Answers METHOD path (path without the leading slash, no query) with the handler.</summary>
        public FakeWebService On(string method, string path, Func<Request, Response> handler)
        {
            // The leading slash is trimmed to match Serve's key, so "/a" and "a" are the same
            // route. A later call for the same method and path replaces the handler. Returning
            // this lets calls be chained.
            lock (_routes) _routes[method + " " + path.TrimStart('/')] = handler;
            return this;
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Blocks until a request arrives; once the listener is stopped this throws and the
                // thread returns.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath.TrimStart('/'),
                    Query = context.Request.Url.Query,
                    BodyBytes = body.ToArray(),
                    Body = Encoding.UTF8.GetString(body.ToArray()),
                    Headers = (WebHeaderCollection)context.Request.Headers
                };
                // Recorded before any handler runs, so requests that end in 404 or 500 still
                // appear in Requests.
                Requests.Enqueue(request);
                Func<Request, Response> handler;
                lock (_routes) _routes.TryGetValue(request.Method + " " + request.Path, out handler);
                Response response;
                try { response = handler != null ? handler(request) : Response.Text("not found", 404); }
                catch (Exception e) { response = Response.Text(e.Message, 500); }
                // Failures while writing, such as a client that has gone away, are swallowed so
                // that the loop keeps serving.
                try
                {
                    context.Response.StatusCode = response.Status;
                    context.Response.ContentType = response.ContentType;
                    foreach (var h in response.Headers) context.Response.Headers[h.Key] = h.Value;
                    // The full length is declared up front, so the client knows the size even when
                    // the body arrives in two parts.
                    context.Response.ContentLength64 = response.Body.Length;
                    // With a 10-byte body and a PauseMidBody of 200, this writes 5 bytes, flushes,
                    // sleeps 200 ms and writes the other 5. With no pause, half is the whole
                    // length and the second write is skipped.
                    int half = response.PauseMidBody > 0 ? response.Body.Length / 2 : response.Body.Length;
                    context.Response.OutputStream.Write(response.Body, 0, half);
                    if (half < response.Body.Length)
                    {
                        // The flush sends the first half to the client before the sleep.
                        context.Response.OutputStream.Flush();
                        Thread.Sleep(response.PauseMidBody);
                        context.Response.OutputStream.Write(response.Body, half, response.Body.Length - half);
                    }
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // Failures from stopping or closing are ignored.
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
