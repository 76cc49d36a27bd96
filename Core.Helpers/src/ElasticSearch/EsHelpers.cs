/*
 * Talks to Elasticsearch over its REST API: EsHelper sends one request and parses the JSON reply,
 * and EsUpdateHelper builds a newline-delimited _bulk body of partial updates and sends it through
 * EsHelper. A failed HTTP status throws from Send, and a bulk reply whose errors flag is true
 * throws from UpdatePartial, even though other documents of that batch may already have been
 * written.
 */
using System.Text;
using Core.Db.ElasticSearch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.Helpers.ElasticSearch
{
    public interface IEsHelper
    {
        Task<JObject> Send(HttpMethod method, string path, string body);
    }

    /// <summary>
    /// Sends one REST request to the first Elasticsearch node and returns its JSON answer.
    /// </summary>
    public class EsHelper : IEsHelper
    {
        /// <summary>
        /// One static HttpClient is shared by every EsHelper instance, so connections are reused
        /// across requests rather than opened per call.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly IElasticSearchConfig _elasticSearchConfig;

        public EsHelper(IElasticSearchConfig elasticSearchConfig)
        {
            _elasticSearchConfig = elasticSearchConfig;
        }

        public async Task<JObject> Send(HttpMethod method, string path, string body)
        {
            // Only the first configured URI is used; its trailing slash is trimmed so that a path
            // starting with '/' gives a single slash, e.g. a URI ending in '/' joined with
            // '/_bulk' has one slash between them.
            using var request = new HttpRequestMessage(method, _elasticSearchConfig.ElasticSearchUri[0].TrimEnd('/') + path);
            // A null body sends no content, as for the GET of a single document.
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using var response = await HttpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }

    public interface IEsUpdateHelper<T>
    {
        Task UpdatePartial(string index, IDictionary<long, object> documents);
    }

    /// <summary>
    /// Writes partial documents of T in one bulk request; each is merged into the stored document.
    /// </summary>
    public class EsUpdateHelper<T> : IEsUpdateHelper<T>
    {
        private readonly IEsHelper _esHelper;

        public EsUpdateHelper(IEsHelper esHelper)
        {
            _esHelper = esHelper;
        }

        public async Task UpdatePartial(string index, IDictionary<long, object> documents)
        {
            var body = new StringBuilder();
            foreach (var document in documents)
            {
                // Each document takes two lines: an update action naming the index and the id as a
                // string, then the partial document under doc; the trailing newline after the last
                // line is required by the bulk API.
                body.Append(JsonConvert.SerializeObject(new { update = new { _index = index, _id = document.Key.ToString() } })).Append('\n');
                body.Append(JsonConvert.SerializeObject(new { doc = document.Value })).Append('\n');
            }

            var result = await _esHelper.Send(HttpMethod.Post, "/_bulk", body.ToString());
            // The errors flag is true when any single action failed, even though the HTTP status
            // was a success and Send did not throw.
            if ((bool)result["errors"])
            {
                throw new Exception($"Bulk update of {index} failed: {result}");
            }
        }
    }
}
