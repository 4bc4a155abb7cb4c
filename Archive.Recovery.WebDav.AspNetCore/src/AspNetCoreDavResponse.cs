/*
 * Holds status, reason phrase, content type, length and headers in fields, and copies them onto
 * the ASP.NET Core response only in Commit. Commit runs once, triggered by Close or by the first
 * write or flush through OutputStream, because the underlying response's headers become fixed once
 * its body starts. After that, further changes to these properties and headers no longer reach the
 * client.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Microsoft.AspNetCore.Http;
using Archive.Recovery.Core.Http;
namespace Archive.Recovery.WebDav.AspNetCore
{
    /// <summary>
    /// Adapts an ASP.NET Core <see cref="HttpResponse"/> to the engine's
    /// minimal WebDAV response abstraction. Status, content type, length and
    /// headers are applied to the underlying response on the first body
    /// access or on close.
    /// </summary>
    public sealed class AspNetCoreDavResponse : IDavResponse
    {
        private readonly HttpResponse _response;
        /// <summary>
        /// Handed out by OutputStream; it commits the owner before touching the real body.
        /// </summary>
        private readonly CommittingStream _body;
        /// <summary>
        /// Case-insensitive, so setting Content-Type and then content-type overwrites one entry.
        /// </summary>
        private readonly NameValueCollection _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sent as 200 if the engine never sets a status.
        /// </summary>
        private int _statusCode = 200;
        private string _statusDescription;
        private string _contentType;
        /// <summary>
        /// -1 means unknown; Commit leaves the response's Content-Length unset in that case.
        /// </summary>
        private long _contentLength = -1L;
        /// <summary>
        /// Set by the first Commit so later calls return early.
        /// </summary>
        private bool _committed;
        public AspNetCoreDavResponse(HttpResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            _response = response;
            // The stream keeps a reference back to this object so it can commit before its first
            // write.
            _body = new CommittingStream(this);
        }
        public int StatusCode
        {
            get
            {
                return _statusCode;
            }

            set
            {
                _statusCode = value;
            }
        }

        public string StatusDescription
        {
            get
            {
                return _statusDescription;
            }

            set
            {
                _statusDescription = value;
            }
        }

        public string ContentType
        {
            get
            {
                return _contentType;
            }

            set
            {
                _contentType = value;
            }
        }

        public long ContentLength64
        {
            get
            {
                return _contentLength;
            }

            set
            {
                _contentLength = value;
            }
        }

        public NameValueCollection Headers
        {
            get
            {
                return _headers;
            }
        }

        public Stream OutputStream
        {
            get
            {
                return _body;
            }
        }

        public void AddHeader(string name, string value)
        {
            // The NameValueCollection indexer replaces any earlier value for the same name instead
            // of adding a second one.
            _headers[name] = value;
        }

        /// <summary>
        /// Only commits; it neither flushes nor ends the body, so a response with no body still
        /// gets its status and headers.
        /// </summary>
        public void Close()
        {
            Commit();
        }

        internal void Commit()
        {
            if (_committed)
            {
                return;
            }

            // Set before copying, so a second call, such as Close after a write, returns without
            // reapplying values.
            _committed = true;
            _response.StatusCode = _statusCode;
            if (!string.IsNullOrEmpty(_statusDescription))
            {
                // The reason phrase can be set only through the response feature; if the server
                // exposes none, the description is dropped.
                var responseFeature = _response.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseFeature>();
                if (responseFeature != null)
                {
                    responseFeature.ReasonPhrase = _statusDescription;
                }
            }

            if (!string.IsNullOrEmpty(_contentType))
            {
                _response.ContentType = _contentType;
            }

            // Zero is a valid length and is sent; only negative values are skipped.
            if (_contentLength >= 0L)
            {
                _response.ContentLength = _contentLength;
            }

            // Copied last, so an explicit Content-Type or Content-Length entry in Headers
            // overwrites the value applied above.
            foreach (string key in _headers.Keys)
            {
                _response.Headers[key] = _headers[key];
            }
        }
        /// <summary>
        /// Write-only, forward-only stream over the response body whose every operation goes
        /// through Inner, so headers are committed before the first byte is written.
        /// </summary>
        private sealed class CommittingStream : Stream
        {
            private readonly AspNetCoreDavResponse _owner;

            public CommittingStream(AspNetCoreDavResponse owner)
            {
                _owner = owner;
            }

            private Stream Inner
            {
                get
                {
                    // Commit returns at once after its first run, so calling it on every write
                    // costs only a flag check.
                    _owner.Commit();
                    return _owner._response.Body;
                }
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return true; }
            }

            public override long Length
            {
                // Length and position are unknown for a forward-only network body.
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void Flush()
            {
                // Flushing also commits, so a flush with no prior write still sends status and
                // headers.
                this.Inner.Flush();
            }

            public override System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken ct)
            {
                return this.Inner.FlushAsync(ct);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Synchronous writes reach Kestrel's body stream, which accepts them only because
                // the host enables AllowSynchronousIO.
                this.Inner.Write(buffer, offset, count);
            }

            public override System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken ct)
            {
                // The asynchronous path commits the same way before forwarding the write.
                return this.Inner.WriteAsync(buffer, offset, count, ct);
            }
        }
    }
}
