// Stand-in for the Woopsa library: the HTTP/1.1 transport of WoopsaServer, on plain sockets with one
// thread per connection.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Woopsa
{
    /// <summary>
    /// A request as the Woopsa server sees it: method, decoded-later path, query string and form
    /// fields.
    /// </summary>
    internal class WoopsaHttpRequest
    {
        public string Method;

        /// <summary>The path of the request target, still percent-encoded.</summary>
        public string Path;

        /// <summary>Query string fields, then the fields of a url-encoded body (which win).</summary>
        public NameValueCollection Form = new NameValueCollection();
    }

    /// <summary>
    /// A minimal HTTP/1.1 server on the loopback addresses: every connection gets its own thread
    /// and serves one request ("Connection: close"). It uses no thread-pool thread, so the
    /// service's own tasks cannot hold requests up (Mono's HttpListener stalls when the pool is
    /// busy). The handler returns the status code and the JSON body.
    /// </summary>
    internal class WoopsaHttpServer : IDisposable
    {
        private const int MaxHeaderBytes = 64 * 1024;
        private const int MaxBodyBytes = 4 * 1024 * 1024;
        private const int ConnectionTimeoutMs = 30000;
        private const int CloseWaitMs = 5000;

        private readonly Func<WoopsaHttpRequest, KeyValuePair<int, string>> _handler;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<Thread> _acceptThreads = new List<Thread>();
        private readonly HashSet<Socket> _connections = new HashSet<Socket>();
        private volatile bool _disposed;

        public WoopsaHttpServer(int port, Func<WoopsaHttpRequest, KeyValuePair<int, string>> handler)
        {
            _handler = handler;

            // IPv4 loopback must work (the port being taken is an error); IPv6 loopback is a plus.
            _listeners.Add(Start(IPAddress.Loopback, port));
            if (Socket.OSSupportsIPv6)
            {
                try
                {
                    _listeners.Add(Start(IPAddress.IPv6Loopback, port));
                }
                catch (SocketException)
                {
                }
            }

            foreach (var listener in _listeners)
            {
                var thread = new Thread(() => Accept(listener)) { IsBackground = true, Name = "WoopsaServer accept" };
                _acceptThreads.Add(thread);
                thread.Start();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (var listener in _listeners)
            {
                listener.Stop();
            }

            foreach (var thread in _acceptThreads)
            {
                thread.Join(2000);
            }

            // Connections still open (a request in progress, a client that has not closed yet)
            // are reset rather than closed, so that no TIME_WAIT keeps the port from a new server.
            lock (_connections)
            {
                foreach (var socket in _connections)
                {
                    try
                    {
                        socket.LingerState = new LingerOption(true, 0);
                        socket.Close();
                    }
                    catch (Exception)
                    {
                    }
                }

                _connections.Clear();
            }
        }

        private static TcpListener Start(IPAddress address, int port)
        {
            var listener = new TcpListener(address, port);
            // No address reuse: Mono's ReuseAddress would let a second server share the port. The
            // server lets clients close first (see AwaitClientClose), so a restarted server finds
            // no TIME_WAIT of its own on the port.
            listener.ExclusiveAddressUse = true;
            listener.Start();
            return listener;
        }

        private void Accept(TcpListener listener)
        {
            while (!_disposed)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                lock (_connections)
                {
                    if (_disposed)
                    {
                        socket.Close();
                        return;
                    }

                    _connections.Add(socket);
                }

                new Thread(() => Serve(socket)) { IsBackground = true, Name = "WoopsaServer request" }.Start();
            }
        }

        private void Serve(Socket socket)
        {
            try
            {
                socket.NoDelay = true;
                socket.ReceiveTimeout = ConnectionTimeoutMs;
                socket.SendTimeout = ConnectionTimeoutMs;
                using (var stream = new NetworkStream(socket, true))
                {
                    WoopsaHttpRequest request;
                    try
                    {
                        request = ReadRequest(stream);
                    }
                    catch (InvalidDataException ex)
                    {
                        Respond(stream, 400, WoopsaJsonData.Serialize(new Dictionary<string, object>
                        {
                            { "Error", true }, { "Message", ex.Message }, { "Type", "WoopsaException" }
                        }));
                        return;
                    }

                    if (request == null)
                    {
                        return;
                    }

                    if (request.Method == "OPTIONS")
                    {
                        Respond(stream, 200, "");
                        AwaitClientClose(socket);
                        return;
                    }

                    var answer = _handler(request);
                    Respond(stream, answer.Key, answer.Value ?? "");
                    AwaitClientClose(socket);
                }
            }
            catch (Exception)
            {
                // The client went away or was too slow, or the server was disposed: nothing to
                // answer to.
                socket.Close();
            }
            finally
            {
                lock (_connections)
                {
                    _connections.Remove(socket);
                }
            }
        }

        /// <summary>
        /// Waits a little for the client to close first, so that the TIME_WAIT state stays on the
        /// client's side and a restarted server can bind the port again at once.
        /// </summary>
        private static void AwaitClientClose(Socket socket)
        {
            socket.ReceiveTimeout = CloseWaitMs;
            var buffer = new byte[1024];
            try
            {
                while (socket.Receive(buffer) > 0)
                {
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Reads the request line, headers and body; null when the client closed the connection
        /// without sending a request.
        /// </summary>
        private static WoopsaHttpRequest ReadRequest(NetworkStream stream)
        {
            var received = new MemoryStream();
            var buffer = new byte[8192];
            int headerEnd;
            while ((headerEnd = IndexOfHeaderEnd(received.GetBuffer(), (int)received.Length)) < 0)
            {
                if (received.Length > MaxHeaderBytes)
                {
                    throw new InvalidDataException("Request headers too long");
                }

                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    if (received.Length == 0)
                    {
                        return null;
                    }

                    throw new InvalidDataException("Incomplete request");
                }

                received.Write(buffer, 0, count);
            }

            string[] lines = Encoding.ASCII.GetString(received.GetBuffer(), 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3)
            {
                throw new InvalidDataException("Bad request line: " + lines[0]);
            }

            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            string target = requestLine[1];
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                int pathStart = target.IndexOf('/', "http://".Length);
                target = pathStart < 0 ? "/" : target.Substring(pathStart);
            }

            int question = target.IndexOf('?');
            var request = new WoopsaHttpRequest
            {
                Method = requestLine[0].ToUpperInvariant(),
                Path = question < 0 ? target : target.Substring(0, question)
            };
            if (question >= 0)
            {
                AddUrlEncoded(request.Form, target.Substring(question + 1));
            }

            if (headers["Transfer-Encoding"] != null)
            {
                throw new InvalidDataException("Chunked request bodies are not supported; send a Content-Length");
            }

            int length = 0;
            if (headers["Content-Length"] != null
                && (!int.TryParse(headers["Content-Length"], out length) || length < 0 || length > MaxBodyBytes))
            {
                throw new InvalidDataException("Bad Content-Length");
            }

            if (length > 0 && string.Equals(headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }

            var body = new MemoryStream();
            body.Write(received.GetBuffer(), headerEnd + 4, (int)received.Length - headerEnd - 4);
            while (body.Length < length)
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    throw new InvalidDataException("Incomplete request body");
                }

                body.Write(buffer, 0, count);
            }

            if (length > 0)
            {
                AddUrlEncoded(request.Form, Encoding.UTF8.GetString(body.GetBuffer(), 0, length));
            }

            return request;
        }

        private static void Respond(NetworkStream stream, int status, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            string head =
                $"HTTP/1.1 {status} {Reason(status)}\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {content.Length}\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200:
                    return "OK";
                case 400:
                    return "Bad Request";
                case 404:
                    return "Not Found";
                default:
                    return "Internal Server Error";
            }
        }

        private static int IndexOfHeaderEnd(byte[] data, int length)
        {
            for (int i = 0; i + 3 < length; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Adds the fields of application/x-www-form-urlencoded text; a field already there is
        /// replaced.
        /// </summary>
        private static void AddUrlEncoded(NameValueCollection fields, string text)
        {
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }

                int equal = pair.IndexOf('=');
                string name = equal < 0 ? pair : pair.Substring(0, equal);
                string value = equal < 0 ? "" : pair.Substring(equal + 1);
                fields[Decode(name)] = Decode(value);
            }
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    }
}
