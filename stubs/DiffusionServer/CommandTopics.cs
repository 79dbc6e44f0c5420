// Stand-in for the message server, for tests and the example.
// CommandTopics.cs: topic state, topic selectors, and the command topics declared in the
// settings: service, paged and topic-notify. A client creates a handler from the CommandLoad (40)
// [topic, category, type] it gets on subscribing, sends Command (36) [topic, command] +[params]
// and gets CommandNotification (41) [topic, type] +[headers] back. All methods here run under
// the server's lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DiffusionServerStandIn
{
    /// <summary>A published topic: its state is the body and user headers of the last load or delta.</summary>
    internal sealed class TopicState
    {
        public string Name;
        public byte[] Body = new byte[0];
        public List<string> Headers = new List<string>();
        /// <summary>The publisher whose leaving removes the topic; null for topics published in-process.</summary>
        public Connection Owner;
    }

    /// <summary>
    /// Topic selectors as the client writes them: a name; "A/B/" for everything below A/B;
    /// "A/B//" for A/B and everything below; "/" or "//" for all; anything with regular
    /// expression characters as a whole-name pattern.
    /// </summary>
    internal static class TopicSelectors
    {
        private static readonly char[] thePatternCharacters = "*?[]().+^$|\\{}".ToCharArray();

        public static bool Matches(string selector, string topic)
        {
            if (selector == topic || selector == "/" || selector == "//")
            {
                return true;
            }
            if (selector.EndsWith("//"))
            {
                string root = selector.Substring(0, selector.Length - 2);
                return topic == root || topic.StartsWith(root + "/", StringComparison.Ordinal);
            }
            if (selector.EndsWith("/"))
            {
                return topic.StartsWith(selector, StringComparison.Ordinal);
            }
            if (selector.IndexOfAny(thePatternCharacters) >= 0)
            {
                try
                {
                    return Regex.IsMatch(topic, "^(?:" + selector + ")$");
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            return false;
        }

        public static bool MatchesAny(IEnumerable<string> selectors, string topic) => selectors.Any(selector => Matches(selector, topic));
    }

    internal abstract class CommandTopic
    {
        public readonly string Name;

        protected CommandTopic(string name)
        {
            Name = name;
        }

        /// <summary>"0" service, "1" paged, "3" topic notify.</summary>
        public abstract string Category { get; }

        /// <summary>The type header of the CommandLoad.</summary>
        public abstract string DataType { get; }

        public abstract void Handle(StandInServer server, Connection client, string command, List<string> parameters, byte[] body);

        /// <summary>The client has gone.</summary>
        public virtual void Forget(Connection client) { }

        public virtual void TopicChanged(StandInServer server, TopicState topic, bool added) { }

        public virtual void TopicRemoved(StandInServer server, string topic) { }

        protected void Notify(StandInServer server, Connection client, string type, IEnumerable<string> headers, byte[] body)
        {
            server.SendTopicMessage(client, MessageType.CommandNotification, new List<string> { Name, type }, headers.ToList(),
                body, EncodingByte.None);
        }

        protected void Notify(StandInServer server, Connection client, string type, IEnumerable<string> headers, string body) =>
            Notify(server, client, type, headers, Encoding.UTF8.GetBytes(body));

        protected static string Join(char delimiter, IEnumerable<string> items) => string.Join(delimiter.ToString(), items);

        protected const char Field = (char)WireMessage.FieldDelimiter;
        protected const char Record = (char)WireMessage.RecordDelimiter;
    }

    /// <summary>
    /// Request: Command [topic, requestType] +[requestId] | data. Response: CommandNotification
    /// [topic, requestType] +[requestId, further request headers] | the request data. A request
    /// type the topic does not serve gets [topic, "!ERR"] +[requestId, "INV"] | message.
    /// </summary>
    internal sealed class ServiceTopic : CommandTopic
    {
        private readonly ServiceTopicSettings theSettings;

        public ServiceTopic(ServiceTopicSettings settings) : base(settings.Name)
        {
            theSettings = settings;
        }

        public override string Category => "0";

        public override string DataType => theSettings.ServiceType;

        public override void Handle(StandInServer server, Connection client, string command, List<string> parameters, byte[] body)
        {
            if (parameters.Count == 0)
            {
                server.Log(string.Format("NOTE {0} service request '{1}' without a request id ignored", client.ClientId, command));
                return;
            }
            if (theSettings.RequestTypes.Count == 0 || theSettings.RequestTypes.Contains(command))
            {
                Notify(server, client, command, parameters, body);
            }
            else
            {
                Notify(server, client, "!ERR", new[] { parameters[0], "INV" },
                    string.Format("Request type '{0}' is not served by {1}", command, Name));
            }
        }
    }

    /// <summary>
    /// Commands: "O" +[linesPerPage, openPage], "R"/"N"/"P"/"F"/"L" or a page number, "C".
    /// Notifications [topic, type] +[currentPage, lastPage, totalLines(, index)]: "P" a page,
    /// "A" a line added to the page shown, "S" status only (a line added elsewhere), "U" a line
    /// of the page shown replaced (index within the page). Pages count from 1; an empty topic
    /// has one empty page.
    /// </summary>
    internal sealed class PagedTopic : CommandTopic
    {
        private sealed class Pager
        {
            public int LinesPerPage;
            public int Page;
        }

        private readonly PagedTopicSettings theSettings;
        private readonly List<string> theLines;
        private readonly Dictionary<Connection, Pager> thePagers = new Dictionary<Connection, Pager>();

        public PagedTopic(PagedTopicSettings settings) : base(settings.Name)
        {
            theSettings = settings;
            theLines = File.ReadAllLines(settings.File).ToList();
        }

        public override string Category => "1";

        public override string DataType => theSettings.Records ? "PR" : "PS";

        public override void Handle(StandInServer server, Connection client, string command, List<string> parameters, byte[] body)
        {
            Pager pager;
            if (command == "O")
            {
                int linesPerPage = ParseInt(parameters.FirstOrDefault(), 0);
                if (linesPerPage < 1)
                {
                    server.Log(string.Format("NOTE {0} paged open with {1} lines per page ignored", client.ClientId, linesPerPage));
                    return;
                }
                pager = new Pager { LinesPerPage = linesPerPage, Page = ParseInt(parameters.Skip(1).FirstOrDefault(), 1) };
                thePagers[client] = pager;
            }
            else if (command == "C")
            {
                thePagers.Remove(client);
                return;
            }
            else if (!thePagers.TryGetValue(client, out pager))
            {
                server.Log(string.Format("NOTE {0} paged command '{1}' before open ignored", client.ClientId, command));
                return;
            }
            else
            {
                switch (command)
                {
                    case "R": break;
                    case "N": pager.Page++; break;
                    case "P": pager.Page--; break;
                    case "F": pager.Page = 1; break;
                    case "L": pager.Page = LastPage(pager); break;
                    default:
                        int number;
                        if (!int.TryParse(command, out number))
                        {
                            server.Log(string.Format("NOTE {0} unknown paged command '{1}' ignored", client.ClientId, command));
                            return;
                        }
                        pager.Page = number;
                        break;
                }
            }
            pager.Page = Math.Max(1, Math.Min(pager.Page, LastPage(pager)));
            int first = (pager.Page - 1) * pager.LinesPerPage;
            Notify(server, client, "P", Status(pager), Lines(theLines.Skip(first).Take(pager.LinesPerPage)));
        }

        public void AddLine(StandInServer server, string line)
        {
            theLines.Add(line);
            int index = theLines.Count - 1;
            foreach (KeyValuePair<Connection, Pager> entry in thePagers)
            {
                Pager pager = entry.Value;
                if (index / pager.LinesPerPage + 1 == pager.Page)
                {
                    Notify(server, entry.Key, "A", Status(pager), Lines(new[] { line }));
                }
                else
                {
                    Notify(server, entry.Key, "S", Status(pager), "");
                }
            }
        }

        public void UpdateLine(StandInServer server, int index, string line)
        {
            theLines[index] = line;
            foreach (KeyValuePair<Connection, Pager> entry in thePagers)
            {
                Pager pager = entry.Value;
                if (index / pager.LinesPerPage + 1 == pager.Page)
                {
                    List<string> headers = Status(pager);
                    headers.Add((index % pager.LinesPerPage).ToString());
                    Notify(server, entry.Key, "U", headers, Lines(new[] { line }));
                }
            }
        }

        public override void Forget(Connection client) => thePagers.Remove(client);

        private int LastPage(Pager pager) => Math.Max(1, (theLines.Count + pager.LinesPerPage - 1) / pager.LinesPerPage);

        private List<string> Status(Pager pager) =>
            new List<string> { pager.Page.ToString(), LastPage(pager).ToString(), theLines.Count.ToString() };

        /// <summary>String lines as fields; record lines as records whose fields are split at ','.</summary>
        private string Lines(IEnumerable<string> lines)
        {
            return theSettings.Records
                ? Join(Record, lines.Select(line => Join(Field, line.Split(','))))
                : Join(Field, lines);
        }

        private static int ParseInt(string text, int fallback)
        {
            int value;
            return int.TryParse(text, out value) ? value : fallback;
        }
    }

    /// <summary>
    /// Commands: "L" +[level "0".."4", "True", notifyRemoval, notifyUpdate] and "S" +[mode
    /// A/R/D/X, selection]. Notifications for published topics that match the selection:
    /// "A" +[topic] when a topic is added (and for existing topics when a selection is added),
    /// body records by level: 0 [type]; 1 [type] [properties]; 2 [type] [] [N]; 3 [type]
    /// [properties] [N]; 4 none. "D" +[topic] on removal, "U" +[topic] | [properties] on each
    /// publish, when asked for. Type "S"; properties REF = topic name, LDH = its headers.
    /// </summary>
    internal sealed class NotifyTopic : CommandTopic
    {
        private sealed class Watch
        {
            public string Level = "0";
            public bool Removals;
            public bool Updates;
            public readonly List<string> Selection = new List<string>();
        }

        private readonly Dictionary<Connection, Watch> theWatches = new Dictionary<Connection, Watch>();

        public NotifyTopic(string name) : base(name) { }

        public override string Category => "3";

        public override string DataType => "TN";

        public override void Handle(StandInServer server, Connection client, string command, List<string> parameters, byte[] body)
        {
            Watch watch;
            if (!theWatches.TryGetValue(client, out watch))
            {
                watch = new Watch();
                theWatches[client] = watch;
            }
            if (command == "L")
            {
                watch.Level = parameters.FirstOrDefault() ?? "0";
                watch.Removals = IsTrue(parameters.Skip(2).FirstOrDefault());
                watch.Updates = IsTrue(parameters.Skip(3).FirstOrDefault());
                return;
            }
            if (command != "S")
            {
                server.Log(string.Format("NOTE {0} unknown notify command '{1}' ignored", client.ClientId, command));
                return;
            }
            string mode = parameters.FirstOrDefault() ?? "";
            List<string> selection = (parameters.Skip(1).FirstOrDefault() ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            switch (mode)
            {
                case "R":
                    watch.Selection.Clear();
                    watch.Selection.AddRange(selection);
                    break;
                case "A":
                    watch.Selection.AddRange(selection.Where(s => !watch.Selection.Contains(s)));
                    break;
                case "D":
                    watch.Selection.RemoveAll(selection.Contains);
                    return;
                case "X":
                    watch.Selection.Clear();
                    return;
                default:
                    server.Log(string.Format("NOTE {0} unknown selection mode '{1}' ignored", client.ClientId, mode));
                    return;
            }
            foreach (TopicState topic in server.TopicStates.Where(t => TopicSelectors.MatchesAny(selection, t.Name)))
            {
                SendAdded(server, client, watch, topic);
            }
        }

        public override void TopicChanged(StandInServer server, TopicState topic, bool added)
        {
            foreach (KeyValuePair<Connection, Watch> entry in theWatches)
            {
                if (!TopicSelectors.MatchesAny(entry.Value.Selection, topic.Name))
                {
                    continue;
                }
                if (added)
                {
                    SendAdded(server, entry.Key, entry.Value, topic);
                }
                else if (entry.Value.Updates)
                {
                    Notify(server, entry.Key, "U", new[] { topic.Name }, Properties(topic));
                }
            }
        }

        public override void TopicRemoved(StandInServer server, string topic)
        {
            foreach (KeyValuePair<Connection, Watch> entry in theWatches)
            {
                if (entry.Value.Removals && TopicSelectors.MatchesAny(entry.Value.Selection, topic))
                {
                    Notify(server, entry.Key, "D", new[] { topic }, "");
                }
            }
        }

        public override void Forget(Connection client) => theWatches.Remove(client);

        private void SendAdded(StandInServer server, Connection client, Watch watch, TopicState topic)
        {
            var records = new List<string> { "S" };
            switch (watch.Level)
            {
                case "0": break;
                case "1": records.Add(Properties(topic)); break;
                case "2": records.Add(""); records.Add("N"); break;
                case "3": records.Add(Properties(topic)); records.Add("N"); break;
                default: return;
            }
            Notify(server, client, "A", new[] { topic.Name }, Join(Record, records));
        }

        private static string Properties(TopicState topic)
        {
            var fields = new List<string> { "REF", topic.Name };
            if (topic.Headers.Count > 0)
            {
                fields.Add("LDH");
                fields.Add(string.Join(",", topic.Headers));
            }
            return Join(Field, fields);
        }

        private static bool IsTrue(string text) => string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
    }
}
