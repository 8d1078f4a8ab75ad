// Stand-in for the ZendeskApi_v2 package, which NuGet does not serve here: only the
// members ZenDeskUtils.cs calls. Real HTTP GETs with basic auth to the Zendesk API
// (ZendeskApiUrl in App.config), snake_case JSON read with Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZendeskApi_v2.Models.Requests;
using ZendeskApi_v2.Models.Shared;
using ZendeskApi_v2.Models.Tickets;
using ZendeskApi_v2.Requests;

namespace ZendeskApi_v2
{
    public class ZendeskApi
    {
        public ZendeskApi(string zendeskApiUrl, string user, string password)
        {
            Tickets = new Tickets(zendeskApiUrl, user, password);
        }

        public Tickets Tickets { get; private set; }
    }
}

namespace ZendeskApi_v2.Requests
{
    public class Tickets
    {
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            DateTimeZoneHandling = DateTimeZoneHandling.Local
        });

        private readonly string url;
        private readonly string auth;

        public Tickets(string zendeskApiUrl, string user, string password)
        {
            url = zendeskApiUrl.TrimEnd('/');
            auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public TicketExportResponse GetIncrementalTicketExport(DateTime startTime)
        {
            return Get<TicketExportResponse>("/exports/tickets.json?start_time=" + new DateTimeOffset(startTime).ToUnixTimeSeconds());
        }

        /// <summary>
        /// In this stub sideLoadOptions is ignored and never reaches the query, while the library
        /// uses it to request side-loaded records.
        /// </summary>
        public GroupCommentResponse GetTicketComments(long ticketId, int perPage, int page, TicketSideLoadOptionsEnum sideLoadOptions)
        {
            return Get<GroupCommentResponse>("/tickets/" + ticketId + "/comments.json?per_page=" + perPage + "&page=" + page);
        }

        private T Get<T>(string resource)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + resource);
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            request.Accept = "application/json";
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return JToken.Parse(reader.ReadToEnd()).ToObject<T>(serializer);
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    throw new WebException(ex.Message + Environment.NewLine + reader.ReadToEnd(), ex, ex.Status, ex.Response);
                }
            }
        }
    }
}

namespace ZendeskApi_v2.Models.Shared
{
    public enum TicketSideLoadOptionsEnum
    {
        None
    }
}

namespace ZendeskApi_v2.Models.Tickets
{
    public class TicketExportResponse
    {
        public IList<TicketExportResult> Results { get; set; }
    }

    public class TicketExportResult
    {
        public long Id { get; set; }
        public string OrganizationName { get; set; }
        public string SubmitterName { get; set; }
        public string ReqEmail { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public string Subject { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public string AssigneeName { get; set; }
    }

    public class Comment
    {
        public long Id { get; set; }
        public string Body { get; set; }
        public string CreatedAt { get; set; }
    }
}

namespace ZendeskApi_v2.Models.Requests
{
    public class GroupCommentResponse
    {
        public IList<Comment> Comments { get; set; }
    }
}
