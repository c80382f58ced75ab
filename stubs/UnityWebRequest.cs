// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest: only the members that the telemetry
// runner calls. It makes the real HTTP request through HttpClient; a coroutine that yields the
// operation resumes once the request has finished.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient Client = new();
        private readonly HttpRequestMessage _request;

        private UnityWebRequest(HttpRequestMessage request) => _request = request;

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>A POST whose body is postData as raw UTF-8, sent with the given Content-Type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new(new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(postData, Encoding.UTF8, contentType) });

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using var response = await Client.SendAsync(_request);
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
                catch (Exception ex)
                {
                    result = Result.ConnectionError;
                    error = ex.Message;
                }
                operation.isDone = true;
            });
            return operation;
        }

        public void Dispose() => _request.Dispose();
    }
}
