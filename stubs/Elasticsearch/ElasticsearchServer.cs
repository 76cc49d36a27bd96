// Stand-in for an Elasticsearch server, which is not to be had here: an in-memory store that serves
// the few REST calls the project makes. Run it with the URL to listen on (default
// http://localhost:9200/); tests start it in-process with Start.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ElasticsearchStandIn;

public class ElasticsearchServer
{
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _indices = new Dictionary<string, Dictionary<string, JsonObject>>();
    private readonly Dictionary<string, Scroll> _scrolls = new Dictionary<string, Scroll>();
    private readonly HttpListener _listener = new HttpListener();

    public static void Main(string[] args)
    {
        new ElasticsearchServer().Start(args.FirstOrDefault() ?? "http://localhost:9200/");
        Console.WriteLine("Elasticsearch stand-in listening");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start(string url)
    {
        _listener.Prefixes.Add(url);
        _listener.Start();
        Task.Run(Listen);
    }

    /// <summary>
    /// Answers one request at a time, so the store needs no locks.
    /// </summary>
    private async Task Listen()
    {
        while (true)
        {
            var context = await _listener.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            int status;
            JsonNode answer;
            try
            {
                (status, answer) = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/').Split('/'), body);
            }
            catch (Exception ex)
            {
                (status, answer) = (400, new JsonObject { ["error"] = ex.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonNode) Answer(string method, string[] path, string body)
    {
        var request = body.Length > 0 && path[^1] != "_bulk" ? JsonNode.Parse(body) : null;
        switch (method, path)
        {
            // A PUT always answers 201 and "created" here, even when it replaces a stored
            // document, where Elasticsearch answers 200 and "updated".
            case ("PUT", [var index, "_doc", var id]):
                Index(index)[id] = request.AsObject();
                return (201, new JsonObject { ["_index"] = index, ["_id"] = id, ["result"] = "created" });
            case ("GET", [var index, "_doc", var id]):
                return Index(index).TryGetValue(id, out var document)
                    ? (200, new JsonObject { ["_index"] = index, ["_id"] = id, ["found"] = true, ["_source"] = document.DeepClone() })
                    : (404, new JsonObject { ["_index"] = index, ["_id"] = id, ["found"] = false });
            case ("POST", [var index, "_search"]):
                // Every search opens a scroll here, even without the scroll parameter, and the
                // keep-alive is ignored, so a scroll never expires; Elasticsearch opens one only
                // when scroll is given and drops it after the keep-alive.
                var scrollId = Guid.NewGuid().ToString("N");
                _scrolls[scrollId] = new Scroll(index, Matches(index, request?["query"]), (int?)request?["size"] ?? 10);
                return (200, NextPage(scrollId));
            case ("POST", ["_search", "scroll"]):
                return (200, NextPage((string)request["scroll_id"]));
            case ("POST", [var index, "_count"]):
                return (200, new JsonObject { ["count"] = Matches(index, request?["query"]).Count });
            case ("POST", ["_bulk"]):
                return (200, Bulk(body.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
            default:
                return (400, new JsonObject { ["error"] = $"{method} /{string.Join('/', path)} is not served" });
        }
    }

    private Dictionary<string, JsonObject> Index(string index)
    {
        if (!_indices.TryGetValue(index, out var documents))
        {
            _indices[index] = documents = new Dictionary<string, JsonObject>();
        }
        return documents;
    }

    /// <summary>
    /// The ids of the documents that hold every term of bool.filter.
    /// </summary>
    private List<string> Matches(string index, JsonNode query)
    {
        var filter = query?["bool"]?["filter"]?.AsArray() ?? new JsonArray();
        return Index(index)
            .Where(d => filter.All(term => HoldsTerm(d.Value, term)))
            .Select(d => d.Key)
            .ToList();
    }

    private static bool HoldsTerm(JsonObject document, JsonNode clause)
    {
        var term = clause["term"].AsObject().Single();
        // A term matches only when the whole field value equals it; Elasticsearch also matches an
        // array field when any element equals the value.
        return JsonNode.DeepEquals(document[term.Key], term.Value);
    }

    private JsonObject NextPage(string scrollId)
    {
        var scroll = _scrolls[scrollId];
        var hits = new JsonArray();
        foreach (var id in scroll.Ids.Skip(scroll.Next).Take(scroll.Size))
        {
            hits.Add(new JsonObject { ["_index"] = scroll.Index, ["_id"] = id, ["_source"] = Index(scroll.Index)[id].DeepClone() });
        }
        scroll.Next += scroll.Size;
        return new JsonObject
        {
            ["_scroll_id"] = scrollId,
            ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = scroll.Ids.Count }, ["hits"] = hits }
        };
    }

    /// <summary>
    /// Update actions: each partial doc is merged into the stored document.
    /// </summary>
    private JsonObject Bulk(string[] lines)
    {
        var items = new JsonArray();
        var errors = false;
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            var action = JsonNode.Parse(lines[i])["update"];
            var index = (string)action["_index"];
            var id = (string)action["_id"];
            var found = Index(index).TryGetValue(id, out var document);
            if (found)
            {
                Merge(document, JsonNode.Parse(lines[i + 1])["doc"].AsObject());
            }
            errors |= !found;
            items.Add(new JsonObject { ["update"] = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = found ? 200 : 404 } });
        }
        return new JsonObject { ["errors"] = errors, ["items"] = items };
    }

    private static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source.ToList())
        {
            if (value is JsonObject sourceObject && target[key] is JsonObject targetObject)
            {
                Merge(targetObject, sourceObject);
            }
            else
            {
                target[key] = value?.DeepClone();
            }
        }
    }

    private class Scroll(string index, List<string> ids, int size)
    {
        public string Index { get; } = index;
        public List<string> Ids { get; } = ids;
        public int Size { get; } = size;
        public int Next { get; set; }
    }
}
