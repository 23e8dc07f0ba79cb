/*
 * Posts each event as JSON to one fixed address. It uses a single HttpClient kept for the life of
 * the object, and names itself with the user agent given at construction.
 */
using Laerdal.Events.Models.Base;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Lleap.EventHub.Handler.Services.LleapEventHubHandler
{
    /// <summary>
    /// Sends events to the event hub: each event's JSON is posted to the hub's address.
    /// </summary>
    public class LleapEventHubHandlerService
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly string _address;

        public LleapEventHubHandlerService(string address, string userAgent)
        {
            _address = address;
            // A malformed user agent string makes ParseAdd throw FormatException, so construction
            // fails.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        }

        public async Task SendEventAsync<T>(Event<T> data)
            where T : class
        {
            var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await _httpClient.PostAsync(_address, content))
            {
                // A non-success status becomes an HttpRequestException, so callers see a rejected
                // event as an exception.
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
