// Stand-in for UnityEngine.Networking (not Unity): real HTTP through HttpClient, sent
// asynchronously; the result is applied, and completion seen, in an editor tick.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public virtual string text => data == null ? null : Encoding.UTF8.GetString(data);
        internal virtual void Receive(byte[] body) => data = body;
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Writes the body to its path, making the folder if needed.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        /// <summary>As in Unity, a file handler keeps no body to read as text.</summary>
        public override string text => throw new NotSupportedException("Raw data access is not supported");

        internal override void Receive(byte[] body)
        {
            // Unlike Unity, whose DownloadHandlerFile throws NotSupportedException when its data
            // is read, this stub keeps the body in data as well as writing it to the file.
            base.Receive(body);
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, body);
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public static Texture2D GetContent(UnityWebRequest request)
        {
            var texture = new Texture2D(2, 2);
            return texture.LoadImage(request.downloadHandler.data) ? texture : null;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly HttpRequestMessage message;

        public string url { get; }
        public string method { get; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            message = new HttpRequestMessage(new HttpMethod(method), (Uri)null);
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        string contentType;

        public void SetRequestHeader(string name, string value)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else message.Headers.TryAddWithoutValidation(name, value);
        }

        /// <summary>Never throws: an unusable URL or no answer ends in ConnectionError.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unlike Unity, which throws InvalidOperationException when a request is sent a second
            // time, this stub has no such check and reuses the same HttpRequestMessage.
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try
                {
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                        throw new HttpRequestException("Cannot resolve destination host");
                    message.RequestUri = uri;
                    if (uploadHandler?.data != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        if (contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    using var response = await client.SendAsync(message);
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    Unity.EditorCoroutines.Editor.EditorLoop.Post(() => Complete(operation, response, body, null));
                }
                catch (Exception e)
                {
                    Unity.EditorCoroutines.Editor.EditorLoop.Post(() => Complete(operation, null, null, e.Message));
                }
            });
            return operation;
        }

        void Complete(UnityWebRequestAsyncOperation operation, HttpResponseMessage response, byte[] body, string failure)
        {
            if (response == null)
            {
                result = Result.ConnectionError;
                error = failure;
            }
            else
            {
                responseCode = (int)response.StatusCode;
                bool ok = response.IsSuccessStatusCode;
                result = ok ? Result.Success : Result.ProtocolError;
                error = ok ? null : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                downloadHandler?.Receive(body);
            }
            operation.Finish();
        }

        public void Dispose() => message.Dispose();
    }
}

namespace Cysharp.Threading.Tasks
{
    using UnityEngine;

    /// <summary>Lets `await` wait for an AsyncOperation; the code after it runs in an editor tick.</summary>
    public static class AsyncOperationAwaiterExtensions
    {
        public static Awaiter GetAwaiter(this AsyncOperation operation) => new Awaiter(operation);

        public readonly struct Awaiter : System.Runtime.CompilerServices.INotifyCompletion
        {
            readonly AsyncOperation operation;
            public Awaiter(AsyncOperation operation) { this.operation = operation; }
            public bool IsCompleted => operation.isDone;
            public void OnCompleted(Action continuation) => operation.completed += _ => continuation();
            public void GetResult() { }
        }
    }
}
