// Замена Unity: UnityEngine.Networking. Запросы на самом деле идут по HTTP, картинку разбирает StbImageSharp.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using StbImageSharp;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly string url;
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; }

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandler());

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Task.Run(Send));

        async Task Send()
        {
            try
            {
                using var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                    return;
                }
                var data = await response.Content.ReadAsByteArrayAsync();
                result = Result.DataProcessingError;
                downloadHandler.Receive(data);
                result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                if (result == Result.InProgress)
                    result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// This does nothing here, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        readonly Task task;
        internal UnityWebRequestAsyncOperation(Task task) => this.task = task;
        public bool isDone => task.IsCompleted;
    }

    public class DownloadHandler
    {
        byte[] data;
        public string text => Encoding.UTF8.GetString(data);
        internal virtual void Receive(byte[] data) => this.data = data;
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        internal override void Receive(byte[] data)
        {
            base.Receive(data);
            var image = ImageResult.FromMemory(data);
            // Only the decoded width and height reach the texture. Unity's DownloadHandlerTexture
            // also fills the texture with the image's pixels.
            texture = new Texture2D(image.Width, image.Height);
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, new DownloadHandlerTexture());
    }
}
