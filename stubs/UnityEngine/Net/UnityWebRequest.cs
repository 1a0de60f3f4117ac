// Stand-in for the engine: web requests done for real through HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] Data;
        /// <summary>
        /// Dispose is empty in this stub; Unity's frees the handler's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { Data = data; }
    }

    /// <summary>Receives the response body once it has all arrived.</summary>
    public abstract class DownloadHandler : IDisposable
    {
        public virtual string text => null;
        internal abstract void Receive(byte[] body);
        internal virtual void Abort() { }
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        private byte[] _data;

        public byte[] data => _data;
        /// <summary>The body as UTF-8 (a byte order mark dropped); empty before it arrives.</summary>
        public override string text => _data == null ? "" : new StreamReader(new MemoryStream(_data), System.Text.Encoding.UTF8, true).ReadToEnd();
        internal override void Receive(byte[] body) => _data = body;
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;

        public DownloadHandlerFile(string path) { _path = path; }

        public bool removeFileOnAbort { get; set; }

        /// <summary>
        /// The whole body is kept in memory and written in one go once it has all arrived, whereas
        /// Unity's DownloadHandlerFile writes to disk as the data comes in.
        /// </summary>
        internal override void Receive(byte[] body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllBytes(_path, body);
        }

        internal override void Abort()
        {
            if (removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;
        private long _length = -1, _received;
        private volatile bool _disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>Form escaping: spaces become '+'.</summary>
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public float downloadProgress
            => _operation != null && _operation.isDone ? 1f : _length > 0 ? (float)Interlocked.Read(ref _received) / _length : 0f;

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;

        public string GetResponseHeader(string name)
        {
            lock (_responseHeaders) return _responseHeaders.TryGetValue(name, out var v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _operation = new UnityWebRequestAsyncOperation();
            // The request runs on a thread-pool task, so result, error, responseCode and the
            // handler's data are set off the main thread; in Unity the operation completes on the
            // main thread.
            Task.Run(Run);
            return _operation;
        }

        private async Task Run()
        {
            try
            {
                if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                using (var message = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler?.Data != null) message.Content = new ByteArrayContent(uploadHandler.Data);
                    foreach (var h in _requestHeaders)
                    {
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            if (message.Content != null) message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using (var response = await Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                    {
                        responseCode = (long)response.StatusCode;
                        lock (_responseHeaders)
                        {
                            foreach (var h in response.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                            foreach (var h in response.Content.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                        }
                        _length = response.Content.Headers.ContentLength ?? -1;
                        var body = new MemoryStream();
                        using (var stream = await response.Content.ReadAsStreamAsync(_cancel.Token))
                        {
                            var chunk = new byte[81920];
                            int n;
                            while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, _cancel.Token)) > 0)
                            {
                                body.Write(chunk, 0, n);
                                Interlocked.Add(ref _received, n);
                            }
                        }
                        downloadHandler?.Receive(body.ToArray());
                        if (responseCode >= 400)
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        }
                        else result = Result.Success;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure lands here as ConnectionError, including a DownloadHandlerFile
                // write that throws; Unity reports a failing download handler as
                // DataProcessingError.
                result = Result.ConnectionError;
                error = _disposed ? "Request aborted" : _cancel.IsCancellationRequested ? "Request timeout"
                    : e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
                downloadHandler?.Abort();
            }
            finally
            {
                _operation.Finish();
            }
        }

        /// <summary>Aborts a request still under way.</summary>
        public void Dispose()
        {
            // This only cancels; Unity's Dispose also disposes the upload and download handlers by
            // default.
            if (_disposed) return;
            _disposed = true;
            if (_operation != null && !_operation.isDone) _cancel.Cancel();
        }
    }
}
