// Stand-in for the company's real-time hub "OfficeHub" (ASP.NET SignalR 2), long-polling
// transport as the .NET client speaks it: negotiate, connect, start, poll, reconnect, send,
// abort, ping. Groups are the job ids clients join; SendValues goes on as ValuesUpdated to the
// other members of the job's group and is answered to the sender with ValuesSent;
// UpdateRenderRanges documents are saved per job in its folder and go on as RenderRangesUpdated.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStandIn
{
    internal class Hub
    {
        private const string HubName = "OfficeHub";
        private static readonly TimeSpan PollTime = TimeSpan.FromSeconds(20), Gone = TimeSpan.FromSeconds(60);

        private class Connection
        {
            public string Id;
            public long Cursor;
            public bool Aborted;
            public DateTime Seen = DateTime.UtcNow;
            public TaskCompletionSource<bool> Waiter;
            public readonly List<KeyValuePair<long, JToken>> Messages = new List<KeyValuePair<long, JToken>>();
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        private readonly Dictionary<string, HashSet<string>> _groups = new Dictionary<string, HashSet<string>>();
        private readonly string _folder;

        public Hub(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public async Task<string> Handle(string command, NameValueCollection query, string body)
        {
            if (command == "negotiate")
            {
                var created = new Connection { Id = Guid.NewGuid().ToString() };
                lock (_lock)
                {
                    // Connections idle for over 60 seconds are dropped only here, when some client
                    // negotiates, whereas SignalR itself ends a connection once its disconnect
                    // timeout (30 seconds in the answer below) passes without the client.
                    foreach (Connection old in _connections.Values.Where(c => DateTime.UtcNow - c.Seen > Gone).ToList())
                    {
                        Remove(old);
                    }
                    _connections[created.Id] = created;
                }
                return JsonConvert.SerializeObject(new
                {
                    Url = "/signalr", ConnectionToken = created.Id, ConnectionId = created.Id, KeepAliveTimeout = 20.0,
                    DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false,
                    ProtocolVersion = query["clientProtocol"], TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                });
            }
            if (command == "ping")
            {
                return "{\"Response\":\"pong\"}";
            }
            Connection connection;
            lock (_lock)
            {
                if (!_connections.TryGetValue(query["connectionToken"] ?? "", out connection))
                {
                    throw new InvalidOperationException("Unknown connection token");
                }
                connection.Seen = DateTime.UtcNow;
            }
            switch (command)
            {
                case "connect":
                    // The cursor here is the connection's own message counter written as a decimal
                    // string, whereas SignalR builds its cursors from its message bus; clients
                    // only hand either back as messageId.
                    return new JObject { ["C"] = connection.Cursor.ToString(), ["S"] = 1, ["M"] = new JArray() }.ToString(Formatting.None);
                case "start":
                    return "{\"Response\":\"started\"}";
                case "poll":
                case "reconnect":
                    return await Poll(connection, query["messageId"]);
                case "send":
                    return Invoke(connection, JObject.Parse(WebUtility.UrlDecode(body.StartsWith("data=") ? body.Substring(5) : body)));
                case "abort":
                    lock (_lock)
                    {
                        Remove(connection);
                    }
                    return "";
                default:
                    throw new InvalidOperationException("Unknown command " + command);
            }
        }

        /// <summary>Answers at once with the messages after messageId, else when one comes or the poll time is over.</summary>
        private async Task<string> Poll(Connection connection, string messageId)
        {
            long.TryParse(messageId, out long seen);
            // A poll is held at most 20 seconds here, although the negotiate answer advertises a
            // ConnectionTimeout of 110 seconds, the time SignalR itself keeps an empty long poll
            // open.
            DateTime until = DateTime.UtcNow + PollTime;
            while (true)
            {
                Task signal;
                lock (_lock)
                {
                    connection.Seen = DateTime.UtcNow;
                    connection.Messages.RemoveAll(m => m.Key <= seen);
                    if (connection.Messages.Count > 0 || connection.Aborted || DateTime.UtcNow >= until)
                    {
                        var answer = new JObject { ["C"] = connection.Cursor.ToString(), ["M"] = new JArray(connection.Messages.Select(m => m.Value)) };
                        if (connection.Aborted)
                        {
                            answer["D"] = 1;
                        }
                        return answer.ToString(Formatting.None);
                    }
                    connection.Waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    signal = connection.Waiter.Task;
                }
                TimeSpan left = until - DateTime.UtcNow;
                await Task.WhenAny(signal, Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero));
            }
        }

        /// <summary>One hub method call {"H","M","A","I"}; the answer is the hub result {"I"}.</summary>
        private string Invoke(Connection caller, JObject call)
        {
            string method = (string)call["M"];
            JArray args = (JArray)call["A"] ?? new JArray();
            var result = new JObject { ["I"] = (string)call["I"] };
            lock (_lock)
            {
                switch (method)
                {
                    case "JoinGroup":
                        string joined = (string)args[0];
                        if (!_groups.TryGetValue(joined, out var members))
                        {
                            _groups[joined] = members = new HashSet<string>();
                        }
                        members.Add(caller.Id);
                        break;
                    case "LeaveGroup":
                        if (_groups.TryGetValue((string)args[0], out var left))
                        {
                            left.Remove(caller.Id);
                        }
                        break;
                    case "SendValues":
                        JToken data = args[0];
                        string job = Job(data);
                        File.AppendAllText(Path.Combine(_folder, FileName(job) + ".values"), data.ToString(Formatting.None) + Environment.NewLine);
                        int delivered = Relay(caller, job, "ValuesUpdated", data);
                        Queue(caller, "ValuesSent", delivered > 0);
                        break;
                    case "UpdateRenderRanges":
                        string rendered = Job(args[0]);
                        File.WriteAllBytes(Path.Combine(_folder, FileName(rendered) + ".xlsx"), Convert.FromBase64String((string)args[0]["Document"]));
                        Relay(caller, rendered, "RenderRangesUpdated", args[0]);
                        break;
                    default:
                        result["E"] = "'" + method + "' method could not be resolved.";
                        break;
                }
            }
            return result.ToString(Formatting.None);
        }

        /// <summary>The group of "clientHash:jobId" is jobId.</summary>
        private static string Job(JToken data)
        {
            string id = (string)data["JobId"] ?? "";
            return id.Substring(id.IndexOf(':') + 1);
        }

        private static string FileName(string job)
        {
            return string.Concat(job.Split(Path.GetInvalidFileNameChars()));
        }

        private int Relay(Connection caller, string group, string method, JToken data)
        {
            int count = 0;
            if (_groups.TryGetValue(group, out var members))
            {
                foreach (string id in members.Where(id => id != caller.Id))
                {
                    Queue(_connections[id], method, data);
                    count++;
                }
            }
            return count;
        }

        private static void Queue(Connection to, string method, object argument)
        {
            var message = new JObject { ["H"] = HubName, ["M"] = method, ["A"] = new JArray(JToken.FromObject(argument)) };
            to.Messages.Add(new KeyValuePair<long, JToken>(++to.Cursor, message));
            to.Waiter?.TrySetResult(true);
        }

        private void Remove(Connection connection)
        {
            connection.Aborted = true;
            connection.Waiter?.TrySetResult(true);
            _connections.Remove(connection.Id);
            foreach (HashSet<string> members in _groups.Values)
            {
                members.Remove(connection.Id);
            }
        }
    }
}
