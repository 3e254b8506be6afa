// Stands in for the Unity engine: UnityWebRequest and WWW make real HTTP requests through HttpClient; Texture2D keeps the image bytes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public sealed class DownloadHandlerBuffer
    {
        public string text { get; internal set; }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        public float progress { get; internal set; }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        internal static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private Task task;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        /// <summary>A response code of 400 or more.</summary>
        public bool isHttpError { get; private set; }

        public bool isDone
        {
            get { return task != null && task.IsCompleted; }
        }

        /// <summary>
        /// Any name is accepted here, at any time. Unity throws for an empty name, or once the
        /// request has been sent.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            task = Send(operation);
            return operation;
        }

        private async Task Send(UnityWebRequestAsyncOperation operation)
        {
            try
            {
                using (var cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler != null)
                        request.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var header in headers)
                    {
                        if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                            request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    using (HttpResponseMessage response = await Client.SendAsync(request, cancel.Token).ConfigureAwait(false))
                    {
                        responseCode = (long)response.StatusCode;
                        string text = await response.Content.ReadAsStringAsync(cancel.Token).ConfigureAwait(false);
                        if (downloadHandler != null)
                            downloadHandler.text = text;
                        if (responseCode >= 400)
                        {
                            isHttpError = true;
                            error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                isNetworkError = true;
                error = "Request timeout";
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
            // Progress stays 0 until the request ends and then jumps to 1. In Unity it rises as
            // the transfer goes on.
            operation.progress = 1f;
        }

        /// <summary>
        /// Disposing does nothing in this stub, so an unfinished request still runs to its end. In
        /// Unity, Dispose frees the request's resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    /// <summary>Downloads the URL's bytes; yield it to wait until it is done. Dispose stops a download still running.</summary>
    public sealed class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly System.Threading.Tasks.Task<byte[]> download;

        public WWW(string url)
        {
            download = Networking.UnityWebRequest.Client.GetByteArrayAsync(url, cancel.Token);
        }

        public bool isDone
        {
            get { return download.IsCompleted; }
        }

        /// <summary>Empty when the download failed.</summary>
        public byte[] bytes
        {
            get { return download.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? download.Result : new byte[0]; }
        }

        /// <summary>Why the download failed, an HTTP error status included; null while it runs or after it succeeded.</summary>
        public string error
        {
            get { return download.IsFaulted ? download.Exception.GetBaseException().Message : null; }
        }

        public override bool keepWaiting
        {
            get { return !isDone; }
        }

        public void Dispose()
        {
            cancel.Cancel();
            cancel.Dispose();
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        internal byte[] data;
    }

    public static class ImageConversion
    {
        /// <summary>Keeps the bytes; a PNG's width and height are read from its header. Anything else is refused.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is accepted here, and a refused image leaves the texture as it was.
            // Unity also decodes JPG, and loading unreadable data gives a small placeholder
            // texture.
            if (data == null || data.Length < 24 || !new ReadOnlySpan<byte>(data, 0, 8).SequenceEqual(signature))
                return false;
            tex.data = data;
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, 16, 4));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, 20, 4));
            return true;
        }
    }
}
