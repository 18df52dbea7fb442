// Replacement for the DalSoft.RestClient package, which the NuGet registry here does not serve.
// It holds only what slacmdr calls: a client with a base address, and resources on it whose
// Get(), Post() and Post<T>(body) send one real HTTP request with HttpClient and return the
// response body as a string. A non-success status throws HttpRequestException.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DalSoft.RestClient
{
    public class RestClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public RestClient(string baseUri)
        {
            BaseUri = new Uri(baseUri);
        }

        public Uri BaseUri { get; }

        public Resource Resource(string relativePath)
        {
            return new Resource(new Uri(BaseUri, relativePath));
        }

        internal static async Task<string> SendAsync(HttpMethod method, Uri uri, string? jsonBody)
        {
            using var request = new HttpRequestMessage(method, uri);
            if (jsonBody != null)
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }
            using var response = await Http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            response.EnsureSuccessStatusCode();
            return body;
        }
    }

    public class Resource
    {
        private readonly Uri _uri;

        internal Resource(Uri uri)
        {
            _uri = uri;
        }

        public Task<string> Get()
        {
            return RestClient.SendAsync(HttpMethod.Get, _uri, null);
        }

        public Task<string> Post()
        {
            return RestClient.SendAsync(HttpMethod.Post, _uri, "{}");
        }

        public Task<string> Post<T>(T body)
        {
            return RestClient.SendAsync(HttpMethod.Post, _uri, JsonConvert.SerializeObject(body));
        }
    }
}
