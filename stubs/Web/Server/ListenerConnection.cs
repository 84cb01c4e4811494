// Part of the replacement for the outside Privobex.Web.Server library (see IntegratedServer.cs).
using System;
using System.Net;
using System.Runtime.Remoting;

namespace Privobex.Web.Server
{
    /// <summary>
    /// One HTTP request taken by the listener, reached from the ASP.NET application domain by
    /// remoting: the worker request reads the body and writes the response through it.
    /// </summary>
    internal sealed class ListenerConnection : MarshalByRefObject
    {
        private readonly HttpListenerContext context;
        private readonly bool allowWwwAuthenticate;
        private bool headersSent;
        private bool closed;

        public ListenerConnection(HttpListenerContext context, bool allowWwwAuthenticate)
        {
            this.context = context;
            this.allowWwwAuthenticate = allowWwwAuthenticate;
            this.Request = new RequestInfo(context);
        }

        public RequestInfo Request { get; }
        public bool HeadersSent => this.headersSent;

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Reads up to <paramref name="size"/> bytes of the request body; an empty array at its end.
        /// </summary>
        public byte[] ReadBody(int size)
        {
            var buffer = new byte[size];
            int total = 0;
            var stream = this.context.Request.InputStream;
            while (total < size)
            {
                int read = stream.Read(buffer, total, size - total);
                if (read <= 0)
                    break;
                total += read;
            }

            if (total < size)
                Array.Resize(ref buffer, total);
            return buffer;
        }

        /// <summary>
        /// Sends the status line and headers. A negative <paramref name="contentLength"/> means the
        /// length is not known yet (the body is sent chunked unless a Content-Length header says otherwise).
        /// </summary>
        public void SendHeaders(int statusCode, string statusDescription, string[] names, string[] values, long contentLength)
        {
            var response = this.context.Response;
            response.StatusCode = statusCode;
            if (!string.IsNullOrEmpty(statusDescription))
                response.StatusDescription = statusDescription;

            bool lengthSet = false;
            bool chunked = false;
            for (int i = 0; i < names.Length; i++)
            {
                var name = names[i];
                var value = values[i];
                switch (name.ToLowerInvariant())
                {
                    case "content-length":
                        if (long.TryParse(value, out var length))
                        {
                            response.ContentLength64 = length;
                            lengthSet = true;
                        }
                        break;
                    case "content-type":
                        response.ContentType = value;
                        break;
                    case "transfer-encoding":
                        chunked = value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                        break;
                    case "connection":
                        if (string.Equals(value, "close", StringComparison.OrdinalIgnoreCase))
                            response.KeepAlive = false;
                        break;
                    case "keep-alive":
                        break;
                    case "www-authenticate":
                        if (this.allowWwwAuthenticate)
                            response.AddHeader(name, value);
                        break;
                    default:
                        response.AppendHeader(name, value);
                        break;
                }
            }

            if (!lengthSet && !chunked && contentLength >= 0)
            {
                response.ContentLength64 = contentLength;
                lengthSet = true;
            }

            if (!lengthSet)
            {
                if (this.context.Request.ProtocolVersion >= HttpVersion.Version11)
                    response.SendChunked = true;
                else
                    response.KeepAlive = false;
            }

            this.headersSent = true;
        }

        public void SendBody(byte[] data)
        {
            if (data.Length > 0)
                this.context.Response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Ends the response after a failure: a 500 if nothing was sent yet, else the connection is dropped.
        /// </summary>
        public void Fail()
        {
            if (this.closed)
                return;

            try
            {
                if (!this.headersSent)
                {
                    this.context.Response.StatusCode = 500;
                    this.context.Response.ContentLength64 = 0;
                    this.Close();
                    return;
                }
            }
            catch
            {
            }

            this.closed = true;
            try { this.context.Response.Abort(); } catch { }
            RemotingServices.Disconnect(this);
        }

        public void Close()
        {
            if (this.closed)
                return;

            this.closed = true;
            try
            {
                this.context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // the client went away
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                RemotingServices.Disconnect(this);
            }
        }

        public void Abort()
        {
            if (this.closed)
                return;

            this.closed = true;
            try { this.context.Response.Abort(); } catch { }
            RemotingServices.Disconnect(this);
        }
    }

    /// <summary>
    /// What the ASP.NET side needs to know of a request, copied across application domains.
    /// </summary>
    [Serializable]
    internal sealed class RequestInfo
    {
        public RequestInfo(HttpListenerContext context)
        {
            var request = context.Request;
            this.HttpMethod = request.HttpMethod;
            this.RawUrl = request.RawUrl;
            var url = request.Url;
            this.UriPath = Uri.UnescapeDataString(url.AbsolutePath);
            this.QueryString = url.Query.StartsWith("?", StringComparison.Ordinal) ? url.Query.Substring(1) : url.Query;
            this.HttpVersion = "HTTP/" + request.ProtocolVersion.ToString(2);
            this.IsSecure = request.IsSecureConnection;
            this.ServerName = url.Host;
            this.LocalAddress = request.LocalEndPoint?.Address.ToString();
            this.LocalPort = request.LocalEndPoint?.Port ?? url.Port;
            this.RemoteAddress = request.RemoteEndPoint?.Address.ToString();
            this.RemotePort = request.RemoteEndPoint?.Port ?? 0;
            this.HeaderNames = request.Headers.AllKeys;
            this.HeaderValues = new string[this.HeaderNames.Length];
            for (int i = 0; i < this.HeaderNames.Length; i++)
                this.HeaderValues[i] = request.Headers[this.HeaderNames[i]];

            var identity = context.User?.Identity;
            if (identity != null && identity.IsAuthenticated)
            {
                this.LogonUser = identity.Name;
                this.AuthType = identity.AuthenticationType;
            }
        }

        public string HttpMethod { get; }
        public string RawUrl { get; }
        public string UriPath { get; }
        public string QueryString { get; }
        public string HttpVersion { get; }
        public bool IsSecure { get; }
        public string ServerName { get; }
        public string LocalAddress { get; }
        public int LocalPort { get; }
        public string RemoteAddress { get; }
        public int RemotePort { get; }
        public string[] HeaderNames { get; }
        public string[] HeaderValues { get; }
        public string LogonUser { get; }
        public string AuthType { get; }
    }
}
