// Stand-in for the Zendesk service: an HttpListener on 127.0.0.1 answering the two
// requests ZenSVC makes, from a JSON file of tickets with their comments that is
// read again on each request.
//   usage: ZendeskStandIn.exe <prefix, e.g. http://127.0.0.1:8089/api/v2/> <tickets.json>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

static class ZendeskStandIn
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Zendesk stand-in on " + args[0] + " serving " + args[1]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            int status = 200;
            JObject answer;
            try
            {
                answer = Answer(context.Request, JArray.Parse(File.ReadAllText(args[1])));
                if (answer == null)
                {
                    status = 404;
                    answer = new JObject(new JProperty("error", "RecordNotFound"), new JProperty("description", "Not found"));
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = new JObject(new JProperty("error", ex.Message));
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static JObject Answer(HttpListenerRequest request, JArray tickets)
    {
        string path = request.Url.AbsolutePath;
        if (path.EndsWith("/exports/tickets.json"))
        {
            DateTime start = DateTimeOffset.FromUnixTimeSeconds(long.Parse(request.QueryString["start_time"])).UtcDateTime;
            JArray results = new JArray();
            foreach (JObject ticket in tickets)
            {
                if (ticket.Value<DateTime>("updated_at").ToUniversalTime() >= start)
                {
                    JObject result = (JObject)ticket.DeepClone();
                    result.Remove("comments");
                    results.Add(result);
                }
            }
            // The Zendesk export answer also carries next_page and end_time. This one gives only
            // results and count.
            return new JObject(new JProperty("results", results), new JProperty("count", results.Count));
        }

        Match match = Regex.Match(path, @"/tickets/(\d+)/comments\.json$");
        JObject found = match.Success ? tickets.OfType<JObject>().FirstOrDefault(t => t.Value<string>("id") == match.Groups[1].Value) : null;
        if (found == null)
            return null;
        JArray comments = (JArray)found["comments"] ?? new JArray();
        int perPage = int.Parse(request.QueryString["per_page"] ?? "100");
        int page = int.Parse(request.QueryString["page"] ?? "1");
        return new JObject(new JProperty("comments", new JArray(comments.Skip((page - 1) * perPage).Take(perPage))),
                           new JProperty("count", comments.Count));
    }
}
