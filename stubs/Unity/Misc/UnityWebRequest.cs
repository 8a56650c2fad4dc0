// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): real requests through HttpClient
// for http and https, and file reads for file: URLs. A request runs in the background; the player
// loop's per-frame step finishes it on the main thread, as Unity does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] Bytes;

        public byte[] data => Bytes;

        /// <summary>
        /// Always decoded as UTF-8 here; Unity's handler takes the charset from the response's
        /// Content-Type when one is named.
        /// </summary>
        public string text => Bytes == null ? null : System.Text.Encoding.UTF8.GetString(Bytes);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> InFlight = new List<UnityWebRequest>();
        static bool _joined;

        readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Task<Outcome> _task;
        CancellationTokenSource _cancel;
        UnityWebRequestAsyncOperation _operation;

        sealed class Outcome
        {
            public Result Result;
            public long Code;
            public string Error;
            public byte[] Body;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }

        /// <summary>Seconds before the request is given up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value)
        {
            if (_task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be altered");
            _requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name) =>
            _responseHeaders.TryGetValue(name, out string v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_task != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            _operation = new UnityWebRequestAsyncOperation();
            _cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            _task = Run(url, method, new Dictionary<string, string>(_requestHeaders), _cancel.Token);
            lock (InFlight)
            {
                InFlight.Add(this);
                if (!_joined)
                {
                    _joined = true;
                    PlayerLoopHost.EarlyUpdate += UpdateRequests;
                }
            }
            return _operation;
        }

        static async Task<Outcome> Run(string url, string method, Dictionary<string, string> headers, CancellationToken token)
        {
            var outcome = new Outcome();
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    outcome.Body = await File.ReadAllBytesAsync(uri.LocalPath, token).ConfigureAwait(false);
                    outcome.Result = Result.Success;
                    return outcome;
                }
                using (var request = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    // HttpRequestHeaders refuses content headers such as Content-Type, so a
                    // request given one ends as a ConnectionError carrying this message; Unity
                    // accepts such headers from SetRequestHeader.
                    foreach (var kv in headers)
                        if (!request.Headers.TryAddWithoutValidation(kv.Key, kv.Value))
                            throw new ArgumentException("header " + kv.Key + " cannot be set on a request");
                    using (HttpResponseMessage response = await Client.SendAsync(request, token).ConfigureAwait(false))
                    {
                        outcome.Code = (long)response.StatusCode;
                        foreach (var h in response.Headers) outcome.Headers[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in response.Content.Headers) outcome.Headers[h.Key] = string.Join(", ", h.Value);
                        outcome.Body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                        if (outcome.Code >= 400)
                        {
                            outcome.Result = Result.ProtocolError;
                            outcome.Error = "HTTP/1.1 " + outcome.Code + " " + response.ReasonPhrase;
                        }
                        else
                        {
                            outcome.Result = Result.Success;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                outcome.Result = Result.ConnectionError;
                outcome.Error = "Request timeout";
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException || e is UnauthorizedAccessException || e is UriFormatException)
            {
                outcome.Result = Result.ConnectionError;
                outcome.Error = e.Message;
            }
            return outcome;
        }

        /// <summary>
        /// The web step, at the start of each frame of the player loop once a request was sent: finishes every request whose answer has
        /// arrived, on the main thread, raising its operation's completed.
        /// </summary>
        public static void UpdateRequests()
        {
            List<UnityWebRequest> done = null;
            lock (InFlight)
            {
                for (int i = InFlight.Count - 1; i >= 0; i--)
                {
                    if (!InFlight[i]._task.IsCompleted) continue;
                    (done ??= new List<UnityWebRequest>()).Add(InFlight[i]);
                    InFlight.RemoveAt(i);
                }
            }
            if (done == null) return;
            for (int i = done.Count - 1; i >= 0; i--) done[i].Finish();
        }

        void Finish()
        {
            Outcome o = _task.IsCompletedSuccessfully
                ? _task.Result
                : new Outcome { Result = Result.ConnectionError, Error = _task.Exception?.GetBaseException().Message ?? "Request aborted" };
            result = o.Result;
            responseCode = o.Code;
            error = o.Error;
            foreach (var kv in o.Headers) _responseHeaders[kv.Key] = kv.Value;
            if (downloadHandler != null) downloadHandler.Bytes = o.Body;
            _operation.Complete();
        }

        public void Dispose()
        {
            if (_task != null && !_task.IsCompleted) _cancel?.Cancel();
        }
    }
}
