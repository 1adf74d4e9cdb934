// Stand-in for the Unity engine (not Unity's code), written from the project's calls:
// UnityWebRequest, sent with System.Net.Http on a worker and polled by the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sending starts a thread-pool task while the caller polls the returned operation. The body is
    /// streamed in 81920-byte chunks into the handler's stream, and byte counts are updated with
    /// Interlocked so progress can be read from another thread. The finally block passes the stream
    /// back to the handler and then marks the operation finished.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        internal virtual Stream Open() => new MemoryStream();
        internal virtual void Done(Stream s, bool ok) { }
        public virtual string text => null;
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        byte[] data = new byte[0];
        internal override void Done(Stream s, bool ok) { data = ((MemoryStream)s).ToArray(); s.Dispose(); }
        public override string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        public bool removeFileOnAbort { get; set; }
        internal override Stream Open()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir != null) Directory.CreateDirectory(dir);
            return File.Create(path);
        }
        internal override void Done(Stream s, bool ok)
        {
            s.Dispose();
            if (!ok && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        /// <summary>
        /// Unity's Result also has DataProcessingError; this stub never reports that outcome, so a
        /// failure is either a connection or a protocol error.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long total = -1, received;
        UnityWebRequestAsyncOperation operation;

        readonly string url, method;
        long responseCode;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public float downloadProgress
        {
            get
            {
                if (operation == null) return -1f;
                if (operation.isDone) return 1f;
                long t = Interlocked.Read(ref total);
                return t > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / t) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation();
            Engine.Track(operation);
            Task.Run(Send);
            return operation;
        }

        async Task Send()
        {
            Stream sink = null;
            bool ok = false;
            try
            {
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.payload ?? new byte[0]);
                foreach (var h in headers)
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                responseCode = (long)response.StatusCode;
                Interlocked.Exchange(ref total, response.Content.Headers.ContentLength ?? -1);
                sink = downloadHandler?.Open() ?? Stream.Null;
                using (var body = await response.Content.ReadAsStreamAsync(cancel.Token))
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = await body.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                    {
                        sink.Write(buffer, 0, n);
                        Interlocked.Add(ref received, n);
                    }
                }
                if (response.IsSuccessStatusCode) { result = Result.Success; ok = true; }
                else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; }
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UriFormatException || e is InvalidOperationException)
            {
                result = Result.ConnectionError;
                error = e.InnerException?.Message ?? e.Message;
            }
            finally
            {
                if (sink != null) downloadHandler?.Done(sink, ok);
                operation.finished = true;
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
