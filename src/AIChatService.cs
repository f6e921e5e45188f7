/*
 * Sends one text prompt to the provider's generateContent endpoint and returns the text of the
 * first part of the first candidate in the reply. The URL is built from the provider's BaseUrl,
 * Model and ApiKey. The body is a JSON object holding one content entry with one text part. A
 * failed HTTP call is wrapped with a hint to check the key. The outer catch then wraps every
 * failure again, including that one, so messages nest.
 */
using System;
using System.Net.Http;
using System.Text;

using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ExtraButtons
{
    public class AIChatService
    {
        private readonly HttpClient httpClient;
        private readonly AIProvider provider;

        /// <summary>
        /// A null provider throws at once. One HttpClient is created per service instance and
        /// reused for every GetCompletion call.
        /// </summary>
        public AIChatService(AIProvider provider)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
            httpClient = new HttpClient();

        }

        public async Task<string> GetCompletion(string prompt)
        {
            try
            {
                var endpoint = $"{provider.BaseUrl}/v1beta/models/{provider.Model}:generateContent?key={provider.ApiKey}";

                // Serializes as {"contents":[{"parts":[{"text":prompt}]}]}.
                var requestBody = new
                {
                    contents = new[]
                    {
                new
                {
                    parts = new[]
                    {
                        new
                        {
                            text = prompt
                        }
                    }
                }
            }
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json");

                try
                {
                    var response = await httpClient.PostAsync(endpoint, content);
                    // A non-success status throws HttpRequestException, which the inner catch
                    // below turns into the key hint.
                    response.EnsureSuccessStatusCode();

                    var responseString = await response.Content.ReadAsStringAsync();

                    var responseObj = JObject.Parse(responseString);

                    // If a key is absent at any level, the chain yields null and the method
                    // returns an empty string instead of throwing.
                    return responseObj["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString() ?? "";
                }
                catch (HttpRequestException ex)
                {
                    throw new Exception($"API request failed: {ex.Message}\nPlease check your API key.", ex);
                }
            }
            catch (Exception ex)
            {
                // Every exception is wrapped here, including the one thrown by the inner catch.
                throw new Exception($"Error getting AI completion: {ex.Message}", ex);
            }
        }
    }
}
