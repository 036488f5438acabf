// Stand-in replacement for the plugin's shared records server. It keeps everything in memory
// and is meant for local runs and tests only: nothing is saved, and no key is checked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RecordsServer
{
    /// <summary>
    /// Runs an in-memory HTTP service on the loopback address, taking each request on a thread-pool
    /// thread and handling it under one lock over the shared entry list. POST /api/ea/log stores an
    /// entry from form fields and POST /api/ea/flag adds a flagger to an entry by id, while GET
    /// /api/ea/record and /api/ea/counts return tab-separated text about a name. Entries with three
    /// or more distinct flaggers are hidden, and a note whose text matches the insult pattern is
    /// private, shown only to the admin who logged it and never by the counts endpoint. Entries
    /// sharing a non-empty ref, kind and name count as one event.
    /// </summary>
    internal class Entry
    {
        public int Id;
        public DateTime Time;
        public string Kind, Name, Tag, Text, ById, ByName, Server, NoteType, Ref;
        public bool Private;
        public HashSet<string> Flaggers = new HashSet<string>();
    }

    internal static class Program
    {
        private static readonly object Gate = new object();
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly string[] CountedKinds = { "tk", "fic", "fol", "warn", "slay", "kick", "note" };
        private static readonly Regex Insult = new Regex(
            @"\b(idiot|stupid|moron|dumb|loser|noob|trash|clown|retard|scum)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static int Main(string[] args)
        {
            int port = 5077;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: RecordsServer [PORT]  (PORT 1-65535, default 5077)");
                return 2;
            }
            var prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("records server listening on " + prefix);
            Console.Out.Flush();
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private static void Serve(HttpListenerContext ctx)
        {
            int status = 200;
            string body;
            try
            {
                var req = ctx.Request;
                var path = req.Url.AbsolutePath.TrimEnd('/');
                var raw = req.RawUrl ?? "";
                var q = Parse(raw.Contains('?') ? raw.Substring(raw.IndexOf('?') + 1) : "");
                Dictionary<string, string> form = null;
                if (req.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    {
                        form = Parse(reader.ReadToEnd());
                    }
                }
                lock (Gate)
                {
                    if (form != null && path == "/api/ea/log") body = Log(form, ref status);
                    else if (form != null && path == "/api/ea/flag") body = Flag(form, ref status);
                    else if (req.HttpMethod == "GET" && path == "/api/ea/record") body = RecordOf(Get(q, "name"), Get(q, "me"));
                    else if (req.HttpMethod == "GET" && path == "/api/ea/counts") body = CountsOf(Get(q, "n"));
                    else
                    {
                        status = 404;
                        body = "not found";
                    }
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = "error: " + e.Message;
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing more to do.
            }
        }

        // Splits "a=1&b=2" into a map; '+' and %XX are decoded, and the first value of a key wins.
        private static Dictionary<string, string> Parse(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in s.Split('&'))
            {
                if (part.Length == 0) continue;
                int i = part.IndexOf('=');
                var key = WebUtility.UrlDecode(i < 0 ? part : part.Substring(0, i));
                var value = i < 0 ? "" : WebUtility.UrlDecode(part.Substring(i + 1));
                if (!d.ContainsKey(key)) d[key] = value;
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        private static string Log(Dictionary<string, string> f, ref int status)
        {
            var kind = Get(f, "kind");
            var name = Get(f, "name");
            var byId = Get(f, "by_id");
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(byId))
            {
                status = 400;
                return "kind, name and by_id are required";
            }
            var e = new Entry
            {
                Id = Entries.Count + 1,
                Time = DateTime.UtcNow,
                Kind = kind.ToLowerInvariant(),
                Name = name,
                Tag = Get(f, "tag") ?? "",
                Text = Get(f, "text") ?? "",
                ById = byId,
                ByName = Get(f, "by_name") ?? "",
                Server = Get(f, "server") ?? "",
                NoteType = Get(f, "note_type") ?? "",
                Ref = Get(f, "ref") ?? ""
            };
            e.Private = e.Kind == "note" && Insult.IsMatch(e.Text);
            Entries.Add(e);
            return e.Private ? "private" : "ok";
        }

        private static string Flag(Dictionary<string, string> f, ref int status)
        {
            var byId = Get(f, "by_id");
            if (string.IsNullOrEmpty(byId))
            {
                status = 400;
                return "by_id is required";
            }
            int id;
            var e = int.TryParse(Get(f, "id"), NumberStyles.None, CultureInfo.InvariantCulture, out id)
                ? Entries.FirstOrDefault(x => x.Id == id) : null;
            if (e == null)
            {
                status = 404;
                return "not found";
            }
            e.Flaggers.Add(byId);
            return "ok";
        }

        // Entries about a name that viewer 'me' may see; with me null, private entries are all left out.
        private static List<Entry> Visible(string name, string me)
        {
            return Entries.Where(e => string.Equals(e.Name, name ?? "", StringComparison.OrdinalIgnoreCase)
                && (!e.Private || (me != null && e.ById == me))
                && e.Flaggers.Count < 3).ToList();
        }

        // Groups entries into events: same non-empty ref, kind and name make one event. Each group
        // is in logging order, so its first entry is the one shown.
        private static List<List<Entry>> Events(List<Entry> visible)
        {
            return visible
                .GroupBy(e => e.Ref.Length == 0 ? "#" + e.Id : e.Ref + "\n" + e.Kind + "\n" + e.Name.ToLowerInvariant())
                .Select(g => g.OrderBy(e => e.Id).ToList())
                .ToList();
        }

        private static string CountsLine(List<List<Entry>> events)
        {
            var sb = new StringBuilder("COUNTS");
            foreach (var k in CountedKinds)
            {
                sb.Append('\t').Append(k).Append('=').Append(events.Count(g => g[0].Kind == k));
            }
            return sb.ToString();
        }

        private static string RecordOf(string name, string me)
        {
            var visible = Visible(name, me ?? "");
            var events = Events(visible);
            var lines = new List<string>
            {
                CountsLine(events),
                "SOURCES\tadmins=" + visible.Select(e => e.ById).Distinct().Count()
                    + "\tservers=" + visible.Where(e => e.Server.Length > 0).Select(e => e.Server).Distinct().Count()
            };
            foreach (var g in events.OrderByDescending(g => g[0].Id))
            {
                var e = g[0];
                lines.Add(string.Join("\t", new[]
                {
                    e.Id.ToString(CultureInfo.InvariantCulture),
                    e.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Flat(e.Kind), Flat(e.NoteType), Flat(e.Text), Flat(e.ByName), Flat(e.Server),
                    e.Private ? "private" : "",
                    g.Select(x => x.ById).Distinct().Count().ToString(CultureInfo.InvariantCulture)
                }));
            }
            return string.Join("\n", lines);
        }

        private static string CountsOf(string name)
        {
            var visible = Visible(name, null);
            return CountsLine(Events(visible)) + "\tadmins=" + visible.Select(e => e.ById).Distinct().Count();
        }

        private static string Flat(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
