// Stand-in for the mod loader and the game around the plugin, for local runs and tests. It does the loader's
// part (finds the [BepInPlugin] class in EasierAdmin.dll, creates it, calls Awake, then runs frames of Update
// and OnGUI) and the game's part (players, rc login, the P menu, keys, chat, kills), driven by one command a
// line from a script file or stdin. Usage: Host [root folder, default ./run] [script file]. Type help for the
// commands.
using BepInEx;
using HarmonyLib;
using HoldfastGame;
using RyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Each frame moves game time on by this fixed tenth of a second, whereas in Unity the
        /// clock follows the real time that passes between frames.
        /// </summary>
        private const float Dt = 0.1f;
        private const string Help = "commands: player <id> <name> [tag=T] [side=S] [class=C] [bot] [dead] [pos=x,y,z] | me <id> <name> ... | " +
            "login | logout | menu | click <label> | set <label> = <value> | row <action> <id> | killlog <action> <id> | key [Mod+]<Key> | " +
            "chat <id> <all|team|squad|admin> <text> | kill <killer> <victim> [shot|melee|artillery|explosion|horse] [tk] [dist=N] | " +
            "spawn <id> | dead <id> | move <id> x,y,z | wait <seconds> | gui | press <button> [n] | restart | quit";

        private static readonly Dictionary<int, ClientRoundPlayer> players = new Dictionary<int, ClientRoundPlayer>();
        private static ClientRoundPlayerManager manager;
        private static readonly ClientChatHandler chat = new ClientChatHandler();
        private static readonly ScoreLogUI scoreLog = new ScoreLogUI();
        private static readonly UIAdminPlayerKillLogPanel killLog = new UIAdminPlayerKillLogPanel();
        private static UIRoundPlayersControlPanel panel;
        private static PMenuTabButton playersTab;
        private static BaseUnityPlugin plugin;
        private static string lastSearch = "";

        public static int Main(string[] args)
        {
            var root = Path.GetFullPath(args.Length > 0 ? args[0] : "run");
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Paths.CachePath = Path.Combine(root, "BepInEx", "cache");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.CachePath);
            manager = new ClientRoundPlayerManager();
            ClientComponentReferenceManager.ClientInstance = new ClientComponentReferenceManager { clientRoundPlayerManager = manager, pMenuPanel = new PMenuPanel() };
            ClientHoldfastGameStateManager.Instance = new ClientHoldfastGameStateManager { CurrentLobbyServerName = "Local test server" };
            uLinkNetworkConnectionsCollection.LocalNetworkView = new uLink.NetworkView();
            uLink.NetworkView.Sent = (rpc, s) => Console.WriteLine("[admin chat] (" + (TextChatChannel)s.Values.OfType<int>().FirstOrDefault() + ") " + s.Values.OfType<string>().FirstOrDefault());
            panel = new UIRoundPlayersControlPanel();
            playersTab = new PMenuTabButton { tabType = PMenuTabType.Players };
            Start();
            var input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("[host] error: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException.Message : e.Message)); }
                Frame();
            }
            plugin.Config.Save();
            return 0;
        }

        /// <summary>Loads the plugin in a fresh load context, so a restart starts from clean static state.</summary>
        private static void Start()
        {
            // A collectible load context lets restart load the plugin afresh, whereas BepInEx
            // loads a plugin once and keeps it for the life of the game.
            var context = new AssemblyLoadContext("plugin", true);
            var asm = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "EasierAdmin.dll"));
            // Only the first class marked BepInPlugin in EasierAdmin.dll is loaded, and
            // BepInDependency is not checked, whereas BepInEx's chainloader loads every plugin in
            // its plugins folder in dependency order.
            var type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Console.WriteLine("[loader] loading " + type.GetCustomAttribute<BepInPlugin>().Name + " " + type.GetCustomAttribute<BepInPlugin>().Version);
            // The plugin is made with a plain constructor call, whereas BepInEx adds it as a
            // component to a game object and Unity then calls Awake itself.
            plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            // Only Awake runs before the frames, whereas Unity also calls a Start method, if the
            // plugin has one, before its first Update.
            Call("Awake");
        }

        private static void Call(string method)
        {
            // A method the plugin lacks makes this throw, whereas Unity simply skips a message
            // that a behaviour does not define.
            plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(plugin, null);
        }

        private static void Frame()
        {
            Time.time += Dt;
            Time.unscaledTime += Dt;
            Call("Update");
            // OnGUI runs once a frame here, whereas Unity calls it several times a frame, once for
            // each GUI event such as layout, repaint and input.
            GUI.BeginFrame();
            Call("OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
            var search = panel.searchFilterInputField.text ?? "";
            if (search != lastSearch) Console.WriteLine("[players] search: \"" + search + "\"");
            lastSearch = search;
            if (playersTab.toggle.isOn) { Console.WriteLine("[p menu] players tab opened"); playersTab.toggle.isOn = false; }
        }

        private static void Run(string line)
        {
            var sp = line.IndexOf(' ');
            var cmd = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var a = Words(rest);
            switch (cmd)
            {
                case "help": Console.WriteLine(Help); break;
                case "player": AddPlayer(a, false); break;
                case "me": AddPlayer(a, true); break;
                case "login": ClientRemoteConsoleAccessManager.loggedOn = true; Console.WriteLine("[game] rc login accepted"); break;
                case "logout": ClientRemoteConsoleAccessManager.loggedOn = false; Console.WriteLine("[game] logged out of rc"); break;
                case "menu": Menu(); break;
                case "click": Find(rest, c => c.Click != null).Click(); break;
                case "set":
                    var eq = rest.IndexOf('=');
                    if (eq < 0) throw new ArgumentException("use set <label> = <value>");
                    Find(rest.Substring(0, eq).Trim(), c => c.Set != null).Set(rest.Substring(eq + 1).Trim());
                    break;
                case "row": RowAction(rest, false); break;
                case "killlog": RowAction(rest, true); break;
                case "key": Key(rest); break;
                case "chat":
                    // A sender who is not a round player (another admin, say) is only an id.
                    var id = int.Parse(a[0]);
                    var text = rest.Substring(rest.IndexOf(a[1]) + a[1].Length).Trim();
                    chat.AddChatEntry(id, text, TextChatEntryType.Normal, Parse<TextChatChannel>(a[1]), players.ContainsKey(id) ? Name(players[id]) : "Player " + id);
                    break;
                case "kill": Kill(a); break;
                case "spawn": Player(a[0]).PlayerBase.SpawnedAndAlive = true; break;
                case "dead": Player(a[0]).PlayerBase.SpawnedAndAlive = false; break;
                case "move": Player(a[0]).PlayerTransform.position = Vec(a[1]); break;
                case "wait":
                    for (var n = (int)Math.Round(float.Parse(a[0], CultureInfo.InvariantCulture) / Dt) - 1; n > 0; n--)
                    {
                        Frame();
                        System.Threading.Thread.Sleep(25);
                    }
                    break;
                case "gui":
                    foreach (var d in GUI.Drawn) Console.WriteLine(d);
                    if (GUI.Drawn.Count == 0) Console.WriteLine("[gui] nothing drawn");
                    break;
                case "press":
                    var nth = 1;
                    if (a.Count > 1 && int.TryParse(a[a.Count - 1], out nth)) rest = string.Join(" ", a.Take(a.Count - 1));
                    else nth = 1;
                    GUI.Press(rest, nth);
                    Frame();
                    if (!GUI.Pressed) Console.WriteLine("[gui] no button '" + rest + "'");
                    GUI.EndFrame();
                    break;
                case "restart":
                    plugin.Config.Save();
                    new Harmony("host").UnpatchAll(EasierAdmin.EasierAdminPlugin.Guid);
                    PMenu.Clear();
                    Resources.All.Remove(plugin);
                    Start();
                    break;
                default: Console.WriteLine("[host] unknown command, " + Help); break;
            }
        }

        /// <summary>Splits on spaces, keeping "quoted words" together.</summary>
        private static List<string> Words(string s)
        {
            return System.Text.RegularExpressions.Regex.Matches(s, "\"([^\"]*)\"|(\\S+)").Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        }

        private static T Parse<T>(string s) where T : struct { return (T)Enum.Parse(typeof(T), s, true); }

        private static Vector3 Vec(string s)
        {
            var v = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        private static ClientRoundPlayer Player(string id)
        {
            ClientRoundPlayer p;
            if (!players.TryGetValue(int.Parse(id), out p)) throw new ArgumentException("no player " + id);
            return p;
        }

        private static string Name(RoundPlayer p) { return p.PlayerRoundInformation.InitialDetails.DisplayName; }

        private static void AddPlayer(List<string> a, bool local)
        {
            var id = int.Parse(a[0]);
            ClientRoundPlayer p;
            if (!players.TryGetValue(id, out p))
            {
                p = new ClientRoundPlayer
                {
                    NetworkPlayerID = id,
                    PlayerRoundInformation = new PlayerRoundInformation { InitialDetails = new PlayerInitialDetails() },
                    PlayerStartData = new PlayerStartData { Faction = FactionCountry.British, ClassType = PlayerClass.ArmyLineInfantry },
                    PlayerBase = new PlayerBase(),
                    PlayerTransform = new Transform()
                };
                players[id] = p;
            }
            p.PlayerRoundInformation.InitialDetails.DisplayName = p.PlayerRoundInformation.InitialDetails.Name = a[1];
            p.PlayerBase.SpawnedAndAlive = !a.Contains("dead");
            p.PlayerRoundInformation.IsCarbonPlayer = a.Contains("bot");
            foreach (var o in a.Skip(2))
            {
                var i = o.IndexOf('=');
                if (i < 0) continue;
                var v = o.Substring(i + 1);
                switch (o.Substring(0, i))
                {
                    case "tag": p.PlayerRoundInformation.InitialDetails.RegimentTag = v; break;
                    case "side": p.PlayerStartData.Faction = Parse<FactionCountry>(v); break;
                    case "class": p.PlayerStartData.ClassType = Parse<PlayerClass>(v); break;
                    case "pos": p.PlayerTransform.position = Vec(v); break;
                }
            }
            if (local) manager.LocalPlayer = p;
            else if (!manager.roundPlayersList.Contains(p)) manager.roundPlayersList.Add(p);
            panel.AddRow(p, a[1]);
        }

        private static void Menu()
        {
            foreach (var page in PMenu.Pages)
            {
                Console.WriteLine("== " + page.Title + (page.Visible() ? "" : " (hidden)"));
                foreach (var s in page.Sections)
                {
                    Console.WriteLine("-- " + s.Title);
                    foreach (var c in s.Controls) Console.WriteLine("   " + c.Label + ": " + c.Show());
                }
            }
            Console.WriteLine("== Player row actions: " + string.Join(", ", PlayerRow.Actions.Where(x => x.Visible()).Select(x => x.Label)));
            Console.WriteLine("== Kill log actions: " + (KillLog.On ? "on" : "off"));
        }

        /// <summary>A control on a visible page with this label (the first one that can do the asked thing).</summary>
        private static Control Find(string label, Func<Control, bool> can)
        {
            var c = PMenu.Pages.Where(p => p.Visible()).SelectMany(p => p.Sections).SelectMany(s => s.Controls)
                .FirstOrDefault(x => can(x) && string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
            if (c == null) throw new ArgumentException("no control '" + label + "' on a visible page");
            return c;
        }

        private static void RowAction(string rest, bool fromKillLog)
        {
            var sp = rest.LastIndexOf(' ');
            var label = rest.Substring(0, sp).Trim();
            var id = int.Parse(rest.Substring(sp + 1));
            if (fromKillLog && !KillLog.On) throw new ArgumentException("kill log actions are off");
            var act = PlayerRow.Actions.FirstOrDefault(x => x.Visible() && string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
            if (act == null) throw new ArgumentException("no row action '" + label + "'");
            act.Run(id);
        }

        private static void Key(string spec)
        {
            var keys = spec.Split('+').Select(k => Parse<KeyCode>(k.Trim())).ToList();
            Input.Press(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
        }

        private static void Kill(List<string> a)
        {
            var killer = Player(a[0]);
            var victim = Player(a[1]);
            var action = new PlayerKilledPlayerScorableAction { KilledMethod = KilledMethod.Shot };
            foreach (var o in a.Skip(2))
            {
                KilledMethod m;
                if (o == "tk") action.TeamKill = true;
                else if (o.StartsWith("dist=")) action.Distance = float.Parse(o.Substring(5), CultureInfo.InvariantCulture);
                else if (Enum.TryParse(o, true, out m)) action.KilledMethod = m;
            }
            scoreLog.DisplayScore(killer, victim, action);
            victim.PlayerBase.SpawnedAndAlive = false;
            killLog.AddKillLog(Name(killer), Name(victim));
        }
    }
}
