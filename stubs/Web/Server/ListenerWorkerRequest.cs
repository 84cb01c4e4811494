// Part of the replacement for the outside Privobex.Web.Server library (see IntegratedServer.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Microsoft.Win32.SafeHandles;

namespace Privobex.Web.Server
{
    /// <summary>
    /// The ASP.NET side of a request taken by the integrated server's listener: request data comes from
    /// the <see cref="RequestInfo"/> copy, the body and the response go through the <see cref="ListenerConnection"/>.
    /// The response is held until ASP.NET flushes it.
    /// </summary>
    internal sealed class ListenerWorkerRequest : HttpWorkerRequest
    {
        private readonly ListenerConnection connection;
        private readonly RequestInfo request;
        private readonly string uriPath;
        private readonly string[] knownRequestHeaders = new string[RequestHeaderMaximum];
        private readonly string[][] unknownRequestHeaders;
        private readonly List<string> responseHeaderNames = new List<string>();
        private readonly List<string> responseHeaderValues = new List<string>();
        private readonly MemoryStream responseBody = new MemoryStream();
        private int statusCode = 200;
        private string statusDescription;
        private bool headersSent;
        private bool ended;
        private bool closed;
        private EndOfSendNotification endOfSendCallback;
        private object endOfSendExtraData;

        private readonly Action onEnded;

        /// <param name="ended">Called once, when the request has ended.</param>
        public ListenerWorkerRequest(ListenerConnection connection, string uriPath, Action ended)
        {
            this.onEnded = ended;
            this.connection = connection;
            this.request = connection.Request;
            this.uriPath = uriPath;

            var unknown = new List<string[]>();
            for (int i = 0; i < this.request.HeaderNames.Length; i++)
            {
                var name = this.request.HeaderNames[i];
                int index = GetKnownRequestHeaderIndex(name);
                if (index >= 0)
                    this.knownRequestHeaders[index] = this.request.HeaderValues[i];
                else
                    unknown.Add(new[] { name, this.request.HeaderValues[i] });
            }
            this.unknownRequestHeaders = unknown.ToArray();
        }

        public override string GetUriPath() => this.uriPath;
        public override string GetFilePath() => this.uriPath;
        public override string GetPathInfo() => string.Empty;
        public override string GetQueryString() => this.request.QueryString;
        public override byte[] GetQueryStringRawBytes() => Encoding.ASCII.GetBytes(this.request.QueryString ?? string.Empty);
        public override string GetRawUrl() => this.request.RawUrl;
        public override string GetHttpVerbName() => this.request.HttpMethod;
        public override string GetHttpVersion() => this.request.HttpVersion;
        public override string GetRemoteAddress() => this.request.RemoteAddress;
        public override int GetRemotePort() => this.request.RemotePort;
        public override string GetLocalAddress() => this.request.LocalAddress;
        public override int GetLocalPort() => this.request.LocalPort;
        public override string GetServerName() => this.request.ServerName;
        public override bool IsSecure() => this.request.IsSecure;
        public override string GetProtocol() => this.request.IsSecure ? "https" : "http";

        public override string GetAppPath() => HttpRuntime.AppDomainAppVirtualPath;
        public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;
        public override string GetFilePathTranslated() => this.MapPath(this.GetFilePath());

        public override string MapPath(string virtualPath) => MapVirtualPath(virtualPath);

        internal static string MapVirtualPath(string virtualPath)
        {
            var appPath = HttpRuntime.AppDomainAppVirtualPath ?? "/";
            var physical = HttpRuntime.AppDomainAppPath;
            if (string.IsNullOrEmpty(virtualPath))
                return physical;

            string relative = virtualPath;
            if (relative.StartsWith(appPath, StringComparison.OrdinalIgnoreCase))
                relative = relative.Substring(appPath.Length);
            relative = relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(physical, relative);
        }

        public override string GetKnownRequestHeader(int index) => this.knownRequestHeaders[index];

        public override string GetUnknownRequestHeader(string name)
        {
            foreach (var header in this.unknownRequestHeaders)
            {
                if (string.Equals(header[0], name, StringComparison.OrdinalIgnoreCase))
                    return header[1];
            }
            return null;
        }

        public override string[][] GetUnknownRequestHeaders() => this.unknownRequestHeaders;

        public override string GetServerVariable(string name)
        {
            switch (name)
            {
                case "LOGON_USER":
                case "REMOTE_USER":
                    return this.request.LogonUser ?? string.Empty;
                case "AUTH_TYPE":
                    return this.request.AuthType ?? string.Empty;
                case "HTTPS":
                    return this.request.IsSecure ? "on" : "off";
                case "SERVER_SOFTWARE":
                    return "Privobex Integrated Web Server";
                case "GATEWAY_INTERFACE":
                    // as under IIS; Mono's System.Web then leaves the body's framing to the listener
                    return "CGI/1.1";
                default:
                    return null;
            }
        }

        public override byte[] GetPreloadedEntityBody() => null;
        public override bool IsEntireEntityBodyIsPreloaded() => false;

        public override int ReadEntityBody(byte[] buffer, int size) => this.ReadEntityBody(buffer, 0, size);

        public override int ReadEntityBody(byte[] buffer, int offset, int size)
        {
            if (size <= 0 || this.closed)
                return 0;

            var data = this.connection.ReadBody(size);
            Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
            return data.Length;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            this.statusCode = statusCode;
            this.statusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) => this.SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (this.headersSent)
                return;

            this.responseHeaderNames.Add(name);
            this.responseHeaderValues.Add(value);
        }

        public override bool HeadersSent() => this.headersSent;

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            if (length > 0)
                this.responseBody.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                this.CopyFrom(stream, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var stream = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read))
                this.CopyFrom(stream, offset, length);
        }

        private void CopyFrom(Stream stream, long offset, long length)
        {
            if (length < 0)
                length = stream.Length - offset;
            stream.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[81920];
            while (length > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (read <= 0)
                    break;
                this.responseBody.Write(buffer, 0, read);
                length -= read;
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
            // the connection is closed once the request has ended
            if (this.closed)
                return;

            if (!this.headersSent)
            {
                this.connection.SendHeaders(
                    this.statusCode,
                    this.statusDescription,
                    this.responseHeaderNames.ToArray(),
                    this.responseHeaderValues.ToArray(),
                    finalFlush ? this.responseBody.Length : -1
                );
                this.headersSent = true;
            }

            if (this.responseBody.Length > 0)
            {
                this.connection.SendBody(this.responseBody.ToArray());
                this.responseBody.SetLength(0);
            }
        }

        public override void EndOfRequest()
        {
            if (this.ended)
                return;

            this.ended = true;
            bool flushed = false;
            try
            {
                if (!this.headersSent || this.responseBody.Length > 0)
                    this.FlushResponse(true);
                flushed = true;
            }
            catch
            {
            }

            this.closed = true;
            try
            {
                if (flushed)
                    this.connection.Close();
                else
                    this.connection.Abort();
            }
            catch
            {
                // the server side of the connection is gone already
            }

            try
            {
                this.endOfSendCallback?.Invoke(this, this.endOfSendExtraData);
            }
            finally
            {
                this.onEnded();
            }
        }

        public override void SetEndOfSendNotification(EndOfSendNotification callback, object extraData)
        {
            this.endOfSendCallback = callback;
            this.endOfSendExtraData = extraData;
        }

        public override void CloseConnection()
        {
            if (this.closed)
                return;

            this.closed = true;
            try { this.connection.Abort(); } catch { }
        }
    }
}
