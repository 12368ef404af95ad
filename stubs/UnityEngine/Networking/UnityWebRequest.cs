// Stand-in for UnityEngine.Networking's UnityWebRequest: real HTTP through HttpClient. The request runs
// off the loop thread; its outcome is applied on the loop's thread (the SynchronizationContext current at
// SendWebRequest), where isDone flips and the operation's completion is raised, as in Unity.
using System;
using System.Collections.Generic;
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
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 32
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        private readonly Dictionary<string, string> requestHeaders = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> responseHeaders;
        private CancellationTokenSource cancellation;
        private bool sent;
        private bool disposed;
        private volatile bool aborted;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest() { }

        public UnityWebRequest(string url) { this.url = url; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public void SetRequestHeader(string name, string value)
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its headers cannot be altered");
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var value) ? value : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can only be sent once");
            sent = true;
            var operation = new UnityWebRequestAsyncOperation(this);
            var context = (SynchronizationContext)Lifecycle.Context ?? SynchronizationContext.Current;
            cancellation = new CancellationTokenSource();
            if (timeout > 0) cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is FormatException)
            {
                message = null;
            }
            var token = cancellation.Token;
            Task.Run(() => message == null ? Task.FromResult(new Outcome { Failure = Result.ConnectionError, FailureText = "Cannot resolve destination host" }) : Exchange(message, token)).ContinueWith(task =>
            {
                void Apply(object _) => Finish(task.Result, operation);
                if (context != null) context.Post(Apply, null);
                else Apply(null);
            }, TaskScheduler.Default);
            return operation;
        }

        public void Abort()
        {
            if (isDone || cancellation == null) return;
            aborted = true;
            cancellation.Cancel();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        private HttpRequestMessage BuildMessage()
        {
            // As in Unity, a URL without a scheme is taken as http.
            var target = url != null && !url.Contains("://") ? "http://" + url : url;
            var message = new HttpRequestMessage(new HttpMethod(method), target);
            var body = uploadHandler?.data;
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
                var contentType = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            foreach (var header in requestHeaders)
            {
                // Content headers go with the body; without a body there is nothing to describe.
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null
                    && !header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return message;
        }

        private sealed class Outcome
        {
            public long Code;
            public string Reason;
            public string Version;
            public byte[] Body;
            public Dictionary<string, string> Headers;
            public Result Failure = Result.InProgress;
            public string FailureText;
        }

        private async Task<Outcome> Exchange(HttpRequestMessage message, CancellationToken token)
        {
            var outcome = new Outcome();
            try
            {
                using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token);
                outcome.Code = (int)response.StatusCode;
                outcome.Reason = response.ReasonPhrase;
                outcome.Version = response.Version.ToString(2);
                outcome.Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in response.Headers) outcome.Headers[header.Key] = string.Join(", ", header.Value);
                foreach (var header in response.Content.Headers) outcome.Headers[header.Key] = string.Join(", ", header.Value);
                outcome.Body = await response.Content.ReadAsByteArrayAsync(token);
            }
            catch (OperationCanceledException)
            {
                outcome.Failure = Result.ConnectionError;
                outcome.FailureText = aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                outcome.Failure = Result.ConnectionError;
                outcome.FailureText = ConnectionErrorText(e);
            }
            catch (Exception e) when (e is InvalidOperationException || e is NotSupportedException)
            {
                outcome.Failure = Result.ConnectionError;
                outcome.FailureText = "Cannot connect to destination host";
            }
            finally
            {
                message.Dispose();
            }
            return outcome;
        }

        private static string ConnectionErrorText(HttpRequestException e)
        {
            if (e.InnerException is SocketException socket)
            {
                if (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.TryAgain
                    || socket.SocketErrorCode == SocketError.NoData)
                    return "Cannot resolve destination host";
            }
            if (e.HttpRequestError == HttpRequestError.NameResolutionError) return "Cannot resolve destination host";
            if (e.HttpRequestError == HttpRequestError.SecureConnectionError) return "Unable to complete SSL connection";
            return "Cannot connect to destination host";
        }

        private void Finish(Outcome outcome, UnityWebRequestAsyncOperation operation)
        {
            if (outcome.Failure != Result.InProgress)
            {
                result = outcome.Failure;
                error = outcome.FailureText;
            }
            else
            {
                responseCode = outcome.Code;
                responseHeaders = outcome.Headers;
                string processingError = null;
                if (downloadHandler != null && !disposed) processingError = downloadHandler.Receive(outcome.Body, outcome.Code < 400);
                if (outcome.Code >= 400)
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/{outcome.Version} {outcome.Code} {outcome.Reason}";
                }
                else if (processingError != null)
                {
                    result = Result.DataProcessingError;
                    error = processingError;
                }
                else
                {
                    result = Result.Success;
                }
            }
            isDone = true;
            operation.Complete();
        }
    }
}
