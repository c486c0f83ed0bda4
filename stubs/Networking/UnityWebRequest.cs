// Stand-in for UnityEngine.Networking.UnityWebRequest: hands each request on to HttpClient on a background task
// and completes it on a later frame. Every http(s) request goes to $STANDIN_WEB (same path and query); without
// it the request fails as on a machine with no network. file:// addresses read the local file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public ulong downloadedBytes => downloadHandler != null ? (ulong)Interlocked.Read(ref downloadHandler.received) : 0UL;
        public float downloadProgress
        {
            get
            {
                if (isDone) return 1f;
                long total = Interlocked.Read(ref expected);
                if (total <= 0 || downloadHandler == null) return 0f;
                return Math.Min(1f, (float)Interlocked.Read(ref downloadHandler.received) / total);
            }
        }

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long expected;
        Task<Outcome> task;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        bool aborted, disposed;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method;
            this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public void SetRequestHeader(string name, string value)
        {
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be altered");
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            task = Start(cancel.Token);
            StandIn.WebRequests.Add(this);
            return operation;
        }

        /// <summary>Stops a request under way; it ends at once as aborted.</summary>
        public void Abort()
        {
            if (task == null || isDone) return;
            aborted = true;
            cancel.Cancel();
            try { task.Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
            StandIn.WebRequests.Remove(this);
            Finish();
        }

        public void Dispose()
        {
            if (disposed) return;
            Abort();
            StandIn.WebRequests.Remove(this);
            disposed = true;
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
            cancel?.Dispose();
        }

        /// <summary>Unity's escaping: form style, a space becomes '+'.</summary>
        public static string EscapeURL(string s) => s == null ? null : System.Web.HttpUtility.UrlEncode(s);
        public static string UnEscapeURL(string s) => s == null ? null : System.Web.HttpUtility.UrlDecode(s);

        internal bool Finished => task != null && task.IsCompleted;
        internal Task Running => task;

        /// <summary>Called on the main thread once the task has ended: takes its outcome and raises completed.</summary>
        internal void Finish()
        {
            if (isDone) return;
            Outcome o;
            if (aborted) o = new Outcome(Result.ConnectionError, 0, "Request aborted");
            else
            {
                try { o = task.Result; }
                catch (Exception e) { o = new Outcome(Result.ConnectionError, 0, e.InnerException?.Message ?? e.Message); }
            }
            result = o.result;
            responseCode = o.code;
            error = o.error;
            downloadHandler?.Completed(aborted || o.result != Result.Success && o.result != Result.ProtocolError);
            isDone = true;
            operation.Finish();
        }

        readonly struct Outcome
        {
            public readonly Result result; public readonly long code; public readonly string error;
            public Outcome(Result result, long code, string error) { this.result = result; this.code = code; this.error = error; }
        }

        Task<Outcome> Start(CancellationToken token)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return Task.FromResult(new Outcome(Result.ConnectionError, 0, "Cannot resolve destination host"));
            if (uri.IsFile) return Task.Run(() => ReadFile(uri.LocalPath, token));
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return Task.FromResult(new Outcome(Result.ConnectionError, 0, "Unsupported Protocol"));
            // The game names its site by fixed host names: only STANDIN_WEB is ever contacted.
            string web = Environment.GetEnvironmentVariable("STANDIN_WEB");
            if (string.IsNullOrWhiteSpace(web) || !Uri.TryCreate(web.Trim(), UriKind.Absolute, out Uri site))
                return Task.FromResult(new Outcome(Result.ConnectionError, 0, "Cannot resolve destination host"));
            var target = new Uri(site, uri.PathAndQuery);
            byte[] body = uploadHandler?.data;
            string contentType = headers.TryGetValue("Content-Type", out string ct) ? ct
                : uploadHandler?.contentType ?? "application/octet-stream";
            var extra = new List<KeyValuePair<string, string>>();
            foreach (var h in headers) if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) extra.Add(h);
            string verb = method ?? kHttpVerbGET;
            return Task.Run(() => Http(target, verb, body, contentType, extra, token));
        }

        Outcome ReadFile(string path, CancellationToken token)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception) { return new Outcome(Result.ConnectionError, 0, "Cannot connect to destination host"); }
            Interlocked.Exchange(ref expected, bytes.Length);
            if (!Receive(bytes, bytes.Length)) return new Outcome(Result.DataProcessingError, 0, "Failed to write the received data");
            return new Outcome(Result.Success, 0, null);
        }

        async Task<Outcome> Http(Uri target, string verb, byte[] body, string contentType,
            List<KeyValuePair<string, string>> extra, CancellationToken token)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(verb), target);
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                foreach (var h in extra)
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? 0);
                using (Stream stream = await response.Content.ReadAsStreamAsync(token))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int n;
                    while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        if (!Receive(buffer, n)) return new Outcome(Result.DataProcessingError, (long)response.StatusCode, "Failed to write the received data");
                }
                int code = (int)response.StatusCode;
                if (code >= 400)
                    return new Outcome(Result.ProtocolError, code, $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}");
                return new Outcome(Result.Success, code, null);
            }
            catch (OperationCanceledException)
            {
                return new Outcome(Result.ConnectionError, 0, aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e) when (e.InnerException is SocketException s && s.SocketErrorCode == SocketError.HostNotFound)
            {
                return new Outcome(Result.ConnectionError, 0, "Cannot resolve destination host");
            }
            catch (HttpRequestException)
            {
                return new Outcome(Result.ConnectionError, 0, "Cannot connect to destination host");
            }
            catch (IOException)
            {
                return new Outcome(Result.ConnectionError, 0, "Cannot connect to destination host");
            }
        }

        bool Receive(byte[] buffer, int count)
        {
            if (downloadHandler == null) return true;
            try { downloadHandler.ReceiveData(buffer, count); return true; }
            catch (Exception) { return false; }
        }

        static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = true })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    /// <summary>What SendWebRequest returns: done on the frame the request's answer is taken in.</summary>
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }
}

namespace StandIn
{
    /// <summary>The web requests under way. Each frame takes in the answers that have arrived, waiting a little
    /// for those still coming so runs do not depend on the machine's speed.</summary>
    internal static class WebRequests
    {
        /// <summary>The longest a frame waits for answers still under way.</summary>
        const int WaitMs = 1000;
        static readonly List<UnityEngine.Networking.UnityWebRequest> pending = new List<UnityEngine.Networking.UnityWebRequest>();

        static WebRequests()
        {
            Engine.OnReset += () =>
            {
                var all = pending.ToArray();
                pending.Clear();
                foreach (var r in all) { try { r.Dispose(); } catch (Exception) { } }
            };
        }

        internal static void Add(UnityEngine.Networking.UnityWebRequest request)
        {
            pending.Add(request);
            Loop.BeforeFrame -= Poll;
            Loop.BeforeFrame += Poll;
        }

        internal static void Remove(UnityEngine.Networking.UnityWebRequest request) => pending.Remove(request);

        static void Poll()
        {
            if (pending.Count == 0) return;
            var all = pending.ToArray();
            var running = new List<Task>();
            foreach (var r in all) if (!r.Finished) running.Add(r.Running);
            if (running.Count > 0) { try { Task.WaitAll(running.ToArray(), WaitMs); } catch (Exception) { } }
            foreach (var r in all)
            {
                if (!r.Finished || !pending.Remove(r)) continue;
                try { r.Finish(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }
}
