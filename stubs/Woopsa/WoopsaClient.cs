// Stand-in for the Woopsa library: WoopsaClient, a Woopsa client over HTTP with the verbs meta, read,
// write and invoke.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Woopsa
{
    /// <summary>
    /// Talks to a Woopsa server at <c>url</c> (including the route prefix, e.g.
    /// http://localhost:10000/api). Paths are Woopsa paths such as "/", "/Devices/0/Value";
    /// repeated or trailing slashes do not matter. An error answer of the server is thrown as a
    /// WoopsaException with the server's message; a server that cannot be reached, or that does
    /// not answer within the timeout, gives a WebException. Each request has its own connection,
    /// so requests from several threads run side by side.
    /// </summary>
    public class WoopsaClient : IDisposable
    {
        private volatile bool _disposed;

        /// <param name="url">Server URL with the route prefix.</param>
        /// <param name="container">Accepted for the library's signature (the container remote
        /// objects would be mounted in); this client does not use it, pass null.</param>
        /// <param name="timeoutMs">Timeout of every request, in milliseconds (0 or less: none).</param>
        public WoopsaClient(string url, object container, int timeoutMs)
        {
            Url = (url ?? throw new ArgumentNullException(nameof(url))).TrimEnd('/');
            Timeout = timeoutMs;
        }

        public string Url { get; }

        /// <summary>
        /// Timeout of every request, in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        public WoopsaConverters Converters => WoopsaConverters.Default;

        /// <summary>
        /// The description of the Woopsa object at the path ("/" for the root).
        /// </summary>
        public WoopsaMetaResult Meta(string path)
        {
            var json = Send("meta", path, null) ?? throw new WoopsaException("Empty meta answer for " + path);
            var meta = new WoopsaMetaResult { Name = Text(json["Name"]) };
            foreach (var item in Elements(json["Items"]))
            {
                meta.Items.Add(Text(item));
            }

            foreach (var property in Elements(json["Properties"]))
            {
                meta.Properties.Add(new WoopsaPropertyMeta
                {
                    Name = Text(property["Name"]),
                    Type = ValueType(property["Type"]),
                    ReadOnly = property["ReadOnly"]?.Value as bool? ?? false
                });
            }

            foreach (var method in Elements(json["Methods"]))
            {
                var methodMeta = new WoopsaMethodMeta { Name = Text(method["Name"]), ReturnType = ValueType(method["ReturnType"]) };
                foreach (var argument in Elements(method["ArgumentInfos"]))
                {
                    methodMeta.ArgumentInfos.Add(new WoopsaMethodArgumentInfoMeta { Name = Text(argument["Name"]), Type = ValueType(argument["Type"]) });
                }

                meta.Methods.Add(methodMeta);
            }

            return meta;
        }

        /// <summary>
        /// The value of the property at the path, typed by its Woopsa type (see
        /// WoopsaConverters.FromJson): bool, long, double, string, DateTime, TimeSpan, object[].
        /// </summary>
        public object Read(string path) => ValueOf(Send("read", path, null));

        /// <summary>
        /// Writes a value (sent as invariant-culture text, see WoopsaConverters.ToText).
        /// </summary>
        public void Write(string path, object value)
        {
            Send("write", path, new NameValueCollection { { "value", Converters.ToText(value) } });
        }

        /// <summary>
        /// Invokes the method at the path with its arguments by name (invariant-culture text);
        /// returns its result, or null when it returns nothing.
        /// </summary>
        public object Invoke(string path, NameValueCollection arguments)
        {
            return ValueOf(Send("invoke", path, arguments ?? new NameValueCollection()));
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private object ValueOf(WoopsaJsonData answer)
        {
            if (answer == null || !answer.IsDictionary)
            {
                return null;
            }

            return Converters.FromJson(answer["Value"], ValueType(answer["Type"]));
        }

        private static WoopsaValueType ValueType(WoopsaJsonData json)
        {
            return Enum.TryParse(Text(json), out WoopsaValueType type) ? type : WoopsaValueType.JsonData;
        }

        private static string Text(WoopsaJsonData json) => json != null && json.IsSimple ? json.Value as string : null;

        private static WoopsaJsonData[] Elements(WoopsaJsonData json)
        {
            return json != null && json.IsArray ? Enumerable.Range(0, json.Length).Select(i => json[i]).ToArray() : new WoopsaJsonData[0];
        }

        /// <summary>
        /// One request: GET without a form, POST with one. Returns the parsed JSON answer, or null
        /// for an empty answer.
        /// </summary>
        private WoopsaJsonData Send(string verb, string path, NameValueCollection form)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WoopsaClient));
            }

            string woopsaPath = string.Join("/", (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));
            var uri = new Uri($"{Url}/{verb}/{woopsaPath}");
            byte[] body = null;
            if (form != null)
            {
                body = Encoding.UTF8.GetBytes(string.Join("&", form.AllKeys
                    .Where(k => k != null)
                    .Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(form[k] ?? ""))));
            }

            var response = new HttpExchange(uri, body == null ? "GET" : "POST", body, Timeout).Run();
            if (response.Status != 200)
            {
                WoopsaJsonData error = null;
                try
                {
                    error = WoopsaJsonData.Parse(response.Body);
                }
                catch (FormatException)
                {
                }

                if (error != null && error.IsDictionary && error.ContainsKey("Message"))
                {
                    throw new WoopsaException(Text(error["Message"]), Text(error["Type"]));
                }

                throw new WebException($"The remote server returned an error: ({response.Status}) {response.Reason}.", WebExceptionStatus.ProtocolError);
            }

            return string.IsNullOrWhiteSpace(response.Body) ? null : WoopsaJsonData.Parse(response.Body);
        }

        /// <summary>
        /// One HTTP/1.1 request on its own connection ("Connection: close"), on a plain socket: Mono's
        /// HttpWebRequest stalls for seconds when several requests start at once. Every failure to
        /// reach the server or to get its answer within the timeout is a WebException, as with
        /// HttpWebRequest.
        /// </summary>
        private class HttpExchange
        {
            private readonly Uri _uri;
            private readonly string _method;
            private readonly byte[] _body;
            private readonly DateTime _deadline;

            public HttpExchange(Uri uri, string method, byte[] body, int timeout)
            {
                _uri = uri;
                _method = method;
                _body = body;
                _deadline = timeout > 0 ? DateTime.UtcNow.AddMilliseconds(timeout) : DateTime.MaxValue;
            }

            public int Status { get; private set; }

            public string Reason { get; private set; }

            public string Body { get; private set; }

            public HttpExchange Run()
            {
                using (var socket = Connect())
                using (var stream = new NetworkStream(socket, true))
                {
                    try
                    {
                        var header = new StringBuilder();
                        header.Append($"{_method} {_uri.PathAndQuery} HTTP/1.1\r\n");
                        header.Append($"Host: {_uri.Authority}\r\n");
                        header.Append("Accept: application/json\r\n");
                        header.Append("Connection: close\r\n");
                        if (_body != null)
                        {
                            header.Append("Content-Type: application/x-www-form-urlencoded; charset=utf-8\r\n");
                            header.Append($"Content-Length: {_body.Length}\r\n");
                        }

                        header.Append("\r\n");
                        byte[] head = Encoding.ASCII.GetBytes(header.ToString());
                        stream.WriteTimeout = Remaining();
                        stream.Write(head, 0, head.Length);
                        if (_body != null)
                        {
                            stream.Write(_body, 0, _body.Length);
                        }

                        ReadResponse(stream);
                    }
                    catch (IOException ex)
                    {
                        throw Failure(ex);
                    }
                    catch (SocketException ex)
                    {
                        throw Failure(ex);
                    }
                }

                return this;
            }

            /// <summary>
            /// Milliseconds left before the deadline (-1: no timeout); throws once it has passed.
            /// </summary>
            private int Remaining()
            {
                if (_deadline == DateTime.MaxValue)
                {
                    return System.Threading.Timeout.Infinite;
                }

                double remaining = (_deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    throw TimedOut();
                }

                return (int)Math.Ceiling(remaining);
            }

            private WebException TimedOut() => new WebException("The operation has timed out.", WebExceptionStatus.Timeout);

            private WebException Failure(Exception ex)
            {
                var socketError = ex as SocketException ?? ex.InnerException as SocketException;
                if (socketError?.SocketErrorCode == SocketError.TimedOut || socketError?.SocketErrorCode == SocketError.WouldBlock
                    || DateTime.UtcNow >= _deadline)
                {
                    return TimedOut();
                }

                return new WebException("The connection was closed unexpectedly: " + ex.Message, ex, WebExceptionStatus.ReceiveFailure, null);
            }

            /// <summary>
            /// Connects to the first address of the host that answers (IPv4 first) within the
            /// timeout.
            /// </summary>
            private Socket Connect()
            {
                IPAddress[] addresses;
                try
                {
                    addresses = _uri.HostNameType == UriHostNameType.Dns
                        ? Dns.GetHostAddresses(_uri.DnsSafeHost)
                        : new[] { IPAddress.Parse(_uri.DnsSafeHost) };
                }
                catch (SocketException ex)
                {
                    throw new WebException($"The remote name could not be resolved: '{_uri.Host}'", ex, WebExceptionStatus.NameResolutionFailure, null);
                }

                Exception lastError = null;
                foreach (var address in addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
                {
                    var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        // A non-blocking connect polled with the timeout: no thread-pool thread is
                        // involved, so many threads may connect at once.
                        socket.Blocking = false;
                        try
                        {
                            socket.Connect(address, _uri.Port);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.WouldBlock || ex.SocketErrorCode == SocketError.InProgress)
                        {
                            if (!socket.Poll(Remaining() * 1000, SelectMode.SelectWrite))
                            {
                                throw TimedOut();
                            }

                            int error = (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                            if (error != 0)
                            {
                                throw new SocketException(error);
                            }
                        }

                        socket.Blocking = true;
                        return socket;
                    }
                    catch (SocketException ex)
                    {
                        socket.Close();
                        lastError = ex;
                    }
                    catch (WebException)
                    {
                        socket.Close();
                        throw;
                    }
                }

                throw new WebException("Unable to connect to the remote server", lastError, WebExceptionStatus.ConnectFailure, null);
            }

            /// <summary>
            /// Reads the status line and headers, then the body: Content-Length bytes, chunks, or
            /// up to the end of the connection.
            /// </summary>
            private void ReadResponse(NetworkStream stream)
            {
                var received = new MemoryStream();
                var buffer = new byte[8192];
                int headerEnd = -1;
                while (headerEnd < 0)
                {
                    int count = ReadSome(stream, buffer);
                    if (count == 0)
                    {
                        throw new WebException("The server closed the connection before answering.", WebExceptionStatus.ReceiveFailure);
                    }

                    received.Write(buffer, 0, count);
                    headerEnd = IndexOfHeaderEnd(received.GetBuffer(), (int)received.Length);
                }

                string[] lines = Encoding.ASCII.GetString(received.GetBuffer(), 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] statusLine = lines[0].Split(new[] { ' ' }, 3);
                if (statusLine.Length < 2 || !int.TryParse(statusLine[1], out int status))
                {
                    throw new WebException("The server committed a protocol violation: " + lines[0], WebExceptionStatus.ServerProtocolViolation);
                }

                Status = status;
                Reason = statusLine.Length > 2 ? statusLine[2] : "";
                long? contentLength = null;
                bool chunked = false;
                foreach (string line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0)
                    {
                        continue;
                    }

                    string name = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && long.TryParse(value, out long length))
                    {
                        contentLength = length;
                    }
                    else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                        && value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        chunked = true;
                    }
                }

                var body = new MemoryStream();
                body.Write(received.GetBuffer(), headerEnd + 4, (int)received.Length - headerEnd - 4);
                while (chunked || contentLength == null || body.Length < contentLength)
                {
                    int count = ReadSome(stream, buffer);
                    if (count == 0)
                    {
                        break;
                    }

                    body.Write(buffer, 0, count);
                }

                byte[] bytes = body.ToArray();
                if (chunked)
                {
                    bytes = Unchunk(bytes);
                }
                else if (contentLength != null && bytes.Length > contentLength)
                {
                    Array.Resize(ref bytes, (int)contentLength);
                }

                Body = Encoding.UTF8.GetString(bytes);
            }

            private int ReadSome(NetworkStream stream, byte[] buffer)
            {
                stream.ReadTimeout = Remaining();
                return stream.Read(buffer, 0, buffer.Length);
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

            private static byte[] Unchunk(byte[] data)
            {
                var result = new MemoryStream();
                int position = 0;
                while (position < data.Length)
                {
                    int lineEnd = Array.IndexOf(data, (byte)'\n', position);
                    if (lineEnd < 0)
                    {
                        break;
                    }

                    string sizeText = Encoding.ASCII.GetString(data, position, lineEnd - position).Trim().Split(';')[0];
                    if (!int.TryParse(sizeText, System.Globalization.NumberStyles.HexNumber, null, out int size) || size == 0)
                    {
                        break;
                    }

                    position = lineEnd + 1;
                    result.Write(data, position, Math.Min(size, data.Length - position));
                    position += size + 2;
                }

                return result.ToArray();
            }
        }
    }
}
