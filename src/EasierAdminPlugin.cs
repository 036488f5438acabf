/*
 * Registers a BepInEx plugin that binds many config entries, builds P menu pages, a settings tab
 * and player-row buttons from them, and turns clicks, hotkeys and timers into rc console commands
 * sent through Rc. Awake runs in a fixed order: config, records config, a silent reset of the fun
 * settings, hotkeys, the menu, then Harmony prefixes on chat, the score log and the admin kill
 * log. Update does the timed work each frame: records callbacks, debounced setting sends,
 * scheduled commands, respawn gives and hotkeys. OnGUI draws the offer box, callout cards, alert
 * lines, the record window and the side-balance box. Warning and teamkill counts live in static
 * name-keyed dictionaries that are mirrored into dated config strings, and the kill hooks fill
 * them and queue kill-log tags. Records requests run on pool threads and hand their results back
 * to the main thread through a queue.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HoldfastGame;
using RyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EasierAdmin
{
    // P menu page for admins, built on RyLib. Mirrors the rc console commands, and keeps
    // the fun settings and server commands in config so you can set them before a battle.
    // Plus: rc settings hotkeys, a teamkill/FIC counter with warn buttons, chat alerts and
    // keyword highlighting, and side balance.
    [BepInPlugin(Guid, "Easier Admin", "1.4.0")]
    [BepInDependency("com.ryannlt.rylib", "1.2.0")]
    public class EasierAdminPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.prilaria.easieradmin";
        /// <summary>
        /// Set to the loaded instance in Awake. The static helpers (Tell, Rc, the Harmony prefixes,
        /// the records calls) reach config entries and the logger through it, so they rely on Awake
        /// having run first.
        /// </summary>
        private static EasierAdminPlugin Instance;
        /// <summary>
        /// One bindable action. Its config entry holds the shortcut, a main key of KeyCode.None
        /// means unset, and Run is what Update calls when the shortcut is pressed.
        /// </summary>
        private class Hotkey { public string Name; public ConfigEntry<KeyboardShortcut> Key; public Action Run; }
        private class Alert { public float Until; public string Text; }
        private enum Flip { A, B }
        private struct Listed { public string Name; public int Tk; public int Fic; }
        /// <summary>
        /// Filled by HK in AddHotkeys. This order sets the order of buttons on the Hotkeys page and
        /// of the check in Update, where the first pressed entry wins.
        /// </summary>
        private readonly List<Hotkey> hotkeys = new List<Hotkey>();
        /// <summary>
        /// The hotkey waiting for a new key after its button was clicked. While it is non-null,
        /// Update calls Listen instead of firing hotkeys. listenUntil is the unscaled time at which
        /// listening gives up.
        /// </summary>
        private Hotkey listening;
        private float listenUntil;
        private float cacheAt;
        /// <summary>
        /// True while this code rewrites fun-setting values itself (ResetFunDisplay, ApplyPreset),
        /// so the SettingChanged handlers from Fun and FunB do not send an rc set for each value.
        /// </summary>
        private bool suppress;
        /// <summary>
        /// Game time (Time.time) of the next alive-player poll in Update, which runs at most every
        /// 0.5 s.
        /// </summary>
        private float nextPoll;

        /// <summary>
        /// Order matters here. BuildMenu reads the entries bound by BindConfig and BindRecords and
        /// the list filled by AddHotkeys. ResetFunDisplay puts every fun setting back to its
        /// default at each launch, whatever values were saved in the cfg.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            BindConfig();
            BindRecords();
            ResetFunDisplay();
            AddHotkeys();
            BuildMenu();
            Patch();
            Logger.LogInfo("Easier Admin 1.4.0 loaded (by prilaria)");
        }

        // Weapons
        private ConfigEntry<WeaponKind> pick;
        private ConfigEntry<bool> keepGiving;
        private ConfigEntry<bool> includeBots;
        private ConfigEntry<string>[] loadouts;
        // Fun settings
        private ConfigEntry<float> runSpeed, jumpForce, explosionSize, explosionKnock, ragdoll;
        private ConfigEntry<bool> explosive, infiniteAmmo, godMode, fallDamage, allowFiring, allowArty;
        private ConfigEntry<float> dmgScale, walkSpeed, horseJump, cannonLoad;
        private ConfigEntry<bool> allowBlock, bulletDrop, infRange, horseAll, firstPerson;
        // Admin
        private ConfigEntry<string> schedCommand, warnReason, warnStore;
        private ConfigEntry<int> schedDelay, warnMax;
        private ConfigEntry<string>[] broadcasts, macroText, slayReasons;
        private ConfigEntry<bool> fWarn, shareWarns;
        // Chat alerts
        private ConfigEntry<bool> fAlerts;
        private ConfigEntry<string> alertWords, watchNames;
        private ConfigEntry<AlertColor> alertColor;
        private ConfigEntry<string> alertCustom;
        // Teamkills and FIC
        private ConfigEntry<bool> fFic, ficAlert;
        private ConfigEntry<float> ficMeleeRange, ficShooterMin;
        private ConfigEntry<bool> fTk, tkAlert, tkArty;
        private ConfigEntry<int> tkMax;
        private ConfigEntry<string> tkStore;
        // Players
        private ConfigEntry<string> regTag, regMessage;
        private ConfigEntry<bool> teamCount;
        // Features on/off
        private ConfigEntry<bool> fWeapons, fFun, fAdmin, fPlayers, fHotkeys;
        private ConfigEntry<bool> fRowGive, fRowLoadout, fRowStrip, fRowSlay, fKillLog, fFeedback;

        /// <summary>
        /// On-screen alert lines, newest first. AddAlert caps the list at six, and DrawAlerts drops
        /// lines whose Until has passed.
        /// </summary>
        private static readonly List<Alert> alerts = new List<Alert>();
        /// <summary>
        /// Tonight's warning counts by player name. The case-insensitive comparer makes names that
        /// differ only in capitals share one count, and ficCount and tks work the same way.
        /// </summary>
        private static readonly Dictionary<string, int> warns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> ficCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> tks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Player id of the pending warn/slay/kick offer drawn by DrawAlerts, with -1 meaning none.
        /// Offer and OfferTk set all the offer fields together, so a newer offer replaces an older
        /// one.
        /// </summary>
        private static int offerId = -1;
        private static string offerName, offerText, offerReason;
        private static bool offerWarn;
        private static float offerUntil;
        /// <summary>
        /// Two-click kick guard shared by KickWarned and the offer box. The first click stores the
        /// player id and a 5-second deadline, and a second click for the same id before the
        /// deadline kicks.
        /// </summary>
        private static int kickArmId = -1;
        private static float kickArmUntil;
        /// <summary>
        /// Set by Rc when a send is refused for lack of rc login. OnGUI shows a notice until this
        /// unscaled time.
        /// </summary>
        private static float notLoggedUntil;
        /// <summary>
        /// Kill-log suffix built by ScorePrefix, TrackTk and CheckFol for the kill being scored,
        /// and used up by KillLogPrefix on the next kill-log row. ScorePrefix clears it at the
        /// start of every score so a tag is not carried over to a later kill.
        /// </summary>
        private static string killLogTag;
        private static readonly Dictionary<AlertColor, string> AlertPresets = new Dictionary<AlertColor, string>
        {
            {AlertColor.Yellow, "#FFCC33"}, {AlertColor.Orange, "#FF8A2A"}, {AlertColor.Red, "#FF4A3D"},
            {AlertColor.Pink, "#FF5FB0"}, {AlertColor.Purple, "#A979FF"}, {AlertColor.Blue, "#4A9DFF"},
            {AlertColor.Cyan, "#33E0E0"}, {AlertColor.Green, "#4BDB6A"}, {AlertColor.White, "#FFFFFF"}
        };
        private const int ListSlots = 10;
        /// <summary>
        /// Sorted teamkill/FIC list behind the Players page slots. ListNow rebuilds it at most
        /// every 0.2 s, because each slot's label and state callbacks call it.
        /// </summary>
        private static List<Listed> listCache;
        private static float listAt = -1f;
        /// <summary>
        /// Id of the player whose row TickOpenRow should expand once unscaled time reaches openAt,
        /// with -1 meaning none.
        /// </summary>
        private static int openId = -1;
        private static float openAt;
        /// <summary>
        /// Accessor to the players panel's private row dictionary, used by TickOpenRow to find and
        /// expand one player's row.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIRoundPlayersControlPanel, Dictionary<ClientRoundPlayer, UIRoundPlayersControlPanelItemRow>> RowsField =
            AccessTools.FieldRefAccess<UIRoundPlayersControlPanel, Dictionary<ClientRoundPlayer, UIRoundPlayersControlPanelItemRow>>("roundPlayerItemRows");

        /// <summary>
        /// Binds the weapon, loadout, fun, scheduler, admin, feature, chat-alert, warning, FIC and
        /// teamkill entries, then loads tonight's saved warning and teamkill counts. The Fun and
        /// FunB helpers also attach the handlers that push each changed setting to the server.
        /// </summary>
        private void BindConfig()
        {
            pick = Config.Bind("Weapons", "WeaponType", WeaponKind.Musket,
                "The weapon type the Give buttons hand out. Each player gets a random variant of it.");
            keepGiving = Config.Bind("Weapons", "KeepGivingOnRespawn", false,
                "While on, every player who respawns is given the chosen weapon (only while you are in the server).");
            includeBots = Config.Bind("Weapons", "IncludeBots", false, "Also give weapons to bots.");
            // Three loadout strings. Each is a comma list of weapon kinds or exact weapon names,
            // resolved by Valid and Pick when given out.
            loadouts = new ConfigEntry<string>[3];
            string[] ldef = { "Musket, Pistol", "Sword", "Fun item" };
            for (var i = 0; i < 3; i++)
                loadouts[i] = Config.Bind("Loadouts", "Loadout" + (i + 1), ldef[i],
                    "Weapons for loadout " + (i + 1) + ", comma separated. Use a type (Musket, Sword, WW1 rifle...) for a random variant, or an exact weapon name.");

            runSpeed = Fun("RunSpeed", 1f, "characterRunSpeed", "Run speed multiplier (1 = normal).");
            jumpForce = Fun("JumpForce", 1f, "characterJumpForce", "Jump force multiplier (1 = normal).");
            explosionSize = Fun("ExplosionSize", 1f, "explosionScaleMultiplier", "Explosion size multiplier (1 = normal).");
            explosionKnock = Fun("ExplosionKnockback", 1f, "explosionKnockbackForceMultiplier", "Explosion knockback multiplier (1 = normal).");
            ragdoll = Fun("RagdollForce", 1f, "ragdollForceMultiplier", "Ragdoll force multiplier (1 = normal).");
            explosive = FunB("ExplosiveFirearms", false, "characterExplosiveFirearms", "Every shot explodes.");
            infiniteAmmo = FunB("InfiniteAmmo", false, "characterInfiniteFirearmAmmo", "Infinite firearm ammo.");
            godMode = FunB("GodMode", false, "characterGodMode", "Nobody can be hurt.");
            fallDamage = FunB("FallDamage", true, "characterFallDamageEnabled", "Fall damage on or off.");
            allowFiring = FunB("AllowFiring", true, "allowFiring", "Players may fire.");
            allowArty = FunB("AllowArtilleryFiring", true, "allowArtyFiring", "Artillery may fire.");

            schedCommand = Config.Bind("Scheduler", "Command", "broadcast CHARGE!",
                "rc command(s) to run later, without the rc. Separate several with ;");
            // The acceptable-value range clamps this to 5..1800 seconds, and Schedule adds it to
            // Time.time.
            schedDelay = Config.Bind("Scheduler", "DelaySeconds", 60, new ConfigDescription("Seconds from now.", new AcceptableValueRange<int>(5, 1800)));

            broadcasts = new ConfigEntry<string>[3];
            string[] bdef = { "Lines raise in 1 minute!", "No firing until LIVE!", "Thanks for playing! Next battle soon." };
            for (var i = 0; i < 3; i++)
                broadcasts[i] = Config.Bind("Admin", "Broadcast" + (i + 1), bdef[i], "Broadcast template " + (i + 1) + ".");
            macroText = new ConfigEntry<string>[2];
            macroText[0] = Config.Bind("Admin", "Macro1",
                "set characterGodMode false; set allowFiring true; broadcast LIVE!", "Macro 1 (Go live): rc commands separated by ;");
            macroText[1] = Config.Bind("Admin", "Macro2", "ac 30", "Macro 2 (All charge): rc commands separated by ;");
            slayReasons = new ConfigEntry<string>[3];
            string[] rdef = { "Out of line", "Firing before LIVE", "Teamkilling" };
            for (var i = 0; i < 3; i++)
                slayReasons[i] = Config.Bind("Admin", "SlayReason" + (i + 1), rdef[i], "Reason for quick slay button " + (i + 1) + " on the player row.");

            fWeapons = Config.Bind("Features", "WeaponsPage", true, "Show the Weapons page.");
            fFun = Config.Bind("Features", "FunSettingsPage", true, "Show the Fun Settings page.");
            fAdmin = Config.Bind("Features", "AdminPage", true, "Show the Admin page.");
            fPlayers = Config.Bind("Features", "PlayersPage", true, "Show the Players page.");
            fHotkeys = Config.Bind("Features", "Hotkeys", true, "Hotkeys on or off (the Hotkeys page hides when off).");
            fRowGive = Config.Bind("Features", "RowGiveWeapon", true, "Give weapon button on player rows and the kill log.");
            fRowLoadout = Config.Bind("Features", "RowGiveLoadout", true, "Give loadout 1 button on player rows and the kill log.");
            fRowStrip = Config.Bind("Features", "RowStripWeapons", true, "Strip weapons button on player rows and the kill log.");
            fRowSlay = Config.Bind("Features", "RowQuickSlays", true, "The three quick slay buttons on player rows and the kill log.");
            fKillLog = Config.Bind("Features", "KillLogActions", true, "Turn on the kill log action panel (also shared with other RyLib mods).");
            fFeedback = Config.Bind("Features", "ConfirmMessages", true, "Send yourself a private message confirming each action (given to X players, scheduled, and so on).");

            dmgScale = Fun("WeaponDamage", 1f, "characterWeaponDamageScale", "Weapon damage multiplier (1 = normal).");
            walkSpeed = Fun("WalkSpeed", 1f, "characterWalkSpeed", "Walk speed multiplier (1 = normal).");
            horseJump = Fun("HorseJump", 1f, "vehicleJumpHeightMultiplier", "Horse jump height multiplier (1 = normal).");
            cannonLoad = Fun("CannonLoading", 1f, "cannonLoadingSpeedMultiplier", "Cannon, rocket and machine gun loading speed (1 = normal).");
            allowBlock = FunB("AllowBlocking", true, "allowBlocking", "Players can block with melee weapons.");
            bulletDrop = FunB("BulletDrop", true, "characterWeaponFirearmApplyDrop", "Bullets drop over distance.");
            infRange = FunB("InfiniteRange", false, "characterWeaponInfiniteRange", "Firearms hit at any range.");
            horseAll = FunB("HorseForEveryone", false, "vehicleHorseForAll", "Everyone spawns with a horse.");
            firstPerson = FunB("ForceFirstPerson", false, "forceFirstPersonMode", "Everyone has to play in first person.");
            regTag = Config.Bind("Players", "RegimentTag", "", "Regiment tag to message.");
            regMessage = Config.Bind("Players", "RegimentMessage", "Please listen to the admins.", "Message for the regiment.");
            teamCount = Config.Bind("Players", "ShowTeamCount", false, "Show a live team count box on screen.");

            fAlerts = Config.Bind("ChatAlerts", "On", true, "Highlight chat messages that mention admin, a watched player or one of your words.");
            alertWords = Config.Bind("ChatAlerts", "Words", "admin, report, help, tk, teamkill, rambo, fic, hack, cheat", "Words that trigger an alert, comma separated (capitals don't matter).");
            watchNames = Config.Bind("ChatAlerts", "WatchedPlayers", "", "Player names to watch, comma separated. Anything they say is highlighted.");
            alertColor = Config.Bind("ChatAlerts", "HighlightColor", AlertColor.Yellow, "Color of the highlight on alerted chat messages and of names in the alert box.");
            alertCustom = Config.Bind("ChatAlerts", "CustomColor", "#FFCC33", "Your own highlight color as a hex code like #FF00AA, used when HighlightColor is Custom.");
            // Changing the highlight color posts a sample alert in the new color so the choice is
            // visible at once. A custom hex change only does so while Custom is selected.
            alertColor.SettingChanged += (o, a) => AddAlert("<color=#" + AlertHex(0f) + ">Highlight color</color>: alerts now look like this");
            alertCustom.SettingChanged += (o, a) =>
            {
                if (alertColor.Value == AlertColor.Custom) AddAlert("<color=#" + AlertHex(0f) + ">Custom color</color>: alerts now look like this");
            };
            fWarn = Config.Bind("Warnings", "On", true, "Warn button on player rows and the kill log.");
            warnMax = Config.Bind("Warnings", "MaxWarnings", 3, new ConfigDescription("At this many warnings you are offered a one-click slay or kick.", new AcceptableValueRange<int>(1, 10)));
            warnReason = Config.Bind("Warnings", "Reason", "Follow the event rules", "Reason sent with each warning.");
            shareWarns = Config.Bind("Warnings", "ShareInAdminChat", false, "Also post each warning and kick in admin chat (only logged-in admins see it) so other admins' Easier Admin keeps the same count. Off by default.");
            warnStore = Config.Bind("Warnings", "Tonight", "", "Saved warning counts for tonight (filled in by Easier Admin).");
            fFic = Config.Bind("FIC", "On", true, "Tag kill log rows where someone shot into a melee their own side was in (firing in charge).");
            ficAlert = Config.Bind("FIC", "Alert", true, "Also show an on-screen alert for each possible FIC.");
            ficMeleeRange = Config.Bind("FIC", "MeleeRange", 3f, new ConfigDescription("A teammate of the shooter this close (metres) to the victim counts as being in melee with them.", new AcceptableValueRange<float>(1f, 8f)));
            ficShooterMin = Config.Bind("FIC", "ShooterDistance", 4f, new ConfigDescription("The shooter must be at least this far (metres) from the victim, so point-blank fights in the melee itself don't count.", new AcceptableValueRange<float>(0f, 20f)));
            fTk = Config.Bind("Teamkills", "On", true, "Count teamkills per player for the night and tag them in the kill log.");
            tkAlert = Config.Bind("Teamkills", "Alert", true, "Show an on-screen alert for every teamkill.");
            tkArty = Config.Bind("Teamkills", "CountArtillery", false, "Also count teamkills by artillery, rockets, explosions and horses (off: only shots and melee).");
            tkMax = Config.Bind("Teamkills", "Limit", 3, new ConfigDescription("At this many teamkills you are offered a one-click warn, slay or kick.", new AcceptableValueRange<int>(1, 10)));
            tkStore = Config.Bind("Teamkills", "Tonight", "", "Saved teamkill counts for tonight (filled in by Easier Admin).");
            // Each store fills its dictionary only if its saved date equals Today(). A string from
            // an earlier night leaves the dictionary empty.
            LoadWarns();
            LoadCounts(tkStore, tks);
        }

        /// <summary>
        /// Registers each bindable action with its default key: F9 and F10 for the macros, F11 for
        /// give-all, and no key for the rest. The actions read config values when pressed, so later
        /// edits to macros, loadouts or broadcasts take effect without rebinding.
        /// </summary>
        private void AddHotkeys()
        {
            HK("Macro1", "Run macro 1 (Go live)", new KeyboardShortcut(KeyCode.F9), () => RunMacro(0));
            HK("Macro2", "Run macro 2 (All charge)", new KeyboardShortcut(KeyCode.F10), () => RunMacro(1));
            HK("GiveWeaponToAll", "Give the chosen weapon to everyone", new KeyboardShortcut(KeyCode.F11), () => GiveAll(new[] { pick.Value.ToString() }));
            for (var i = 0; i < 3; i++)
            {
                // Copies the loop index so each lambda keeps its own slot. A lambda that captured
                // the for variable i itself would see 3 once the loop ends.
                var k = i;
                HK("GiveLoadout" + (k + 1), "Give loadout " + (k + 1) + " to everyone", KeyboardShortcut.Empty, () => GiveAll(Split(loadouts[k].Value, ',')));
            }
            HK("ToggleKeepGiving", "Turn keep giving on respawn on or off", KeyboardShortcut.Empty, () => { keepGiving.Value = !keepGiving.Value; Tell("Keep giving on respawn: " + (keepGiving.Value ? "ON" : "OFF")); });
            HK("StripAll", "Strip everyone's weapons", KeyboardShortcut.Empty, StripAll);
            for (var i = 0; i < 3; i++)
            {
                var k = i;
                HK("Broadcast" + (k + 1), "Send broadcast template " + (k + 1), KeyboardShortcut.Empty, () => Rc("broadcast " + Safe(broadcasts[k].Value)));
            }
            HK("ToggleGodMode", "Turn god mode on or off", KeyboardShortcut.Empty, () => { godMode.Value = !godMode.Value; });
            HK("ToggleFiring", "Turn allow firing on or off", KeyboardShortcut.Empty, () => { allowFiring.Value = !allowFiring.Value; });
            HK("ToggleTeamCount", "Show or hide the team count", KeyboardShortcut.Empty, () => { teamCount.Value = !teamCount.Value; });
        }

        /// <summary>
        /// Binds the shortcut under Hotkeys with the action's key, so a chosen shortcut survives
        /// restarts. It then adds the action to the list that the page and Update walk.
        /// </summary>
        private void HK(string key, string name, KeyboardShortcut def, Action run)
        {
            var c = Config.Bind("Hotkeys", key, def, name + ". Set it in game: P menu > Easier Admin > Hotkeys page. AdminHelper uses F6, [ and ].");
            hotkeys.Add(new Hotkey { Name = name, Key = c, Run = run });
        }

        /// <summary>
        /// Always logs the text. When confirm messages are on and a local player exists with rc
        /// login, it also sends the text to that player as a private message.
        /// </summary>
        private static void Tell(string text)
        {
            var cm = ClientComponentReferenceManager.ClientInstance;
            Instance.Logger.LogInfo(text);
            if (!Instance.fFeedback.Value) return;
            if (cm == null || cm.clientRoundPlayerManager == null || cm.clientRoundPlayerManager.LocalPlayer == null || !Admin) return;
            // Goes straight to the console instead of through Rc, so a confirmation is not batched
            // with other commands and never sets the not-logged-in notice.
            cm.pMenuPanel.ManualConsoleExecute("rc serverAdmin privateMessage " + cm.clientRoundPlayerManager.LocalPlayer.NetworkPlayerID + " " + Safe(text));
        }

        private static string KeyText(KeyboardShortcut k)
        {
            // An unset shortcut has MainKey None and shows as 'not set' instead of the shortcut's
            // own text.
            return k.MainKey == KeyCode.None ? "not set" : k.ToString();
        }

        /// <summary>
        /// Binds a float fun setting limited to 0..10 and hooks it so that a change, unless
        /// suppressed or without login, queues its rc set command. The menu sliders use narrower
        /// ranges inside these bounds.
        /// </summary>
        private ConfigEntry<float> Fun(string key, float def, string rcName, string desc)
        {
            var c = Config.Bind("FunSettings", key, def,
                new ConfigDescription(desc, new AcceptableValueRange<float>(0f, 10f)));
            c.SettingChanged += (s, e) =>
            {
                // Debounced. Each change overwrites this setting's entry with a due time 0.4 s
                // ahead, and Update sends it when that time passes. Dragging run speed from 1 to
                // 1.8 with changes less than 0.4 s apart sends one command, 'set characterRunSpeed
                // 1.8'. The invariant culture keeps a dot as decimal mark, and '0.##' drops
                // trailing zeros, so 2 goes out as '2'.
                if (!suppress && Admin)
                    pendingSet[rcName] = new KeyValuePair<float, string>(Time.unscaledTime + 0.4f, "set " + rcName + " " + c.Value.ToString("0.##", CultureInfo.InvariantCulture));
            };
            return c;
        }

        /// <summary>
        /// Binds a boolean fun setting. Unlike the sliders, a change is sent at once as 'set name
        /// true' or 'set name false', unless suppressed or without login.
        /// </summary>
        private ConfigEntry<bool> FunB(string key, bool def, string rcName, string desc)
        {
            var c = Config.Bind("FunSettings", key, def, desc);
            c.SettingChanged += (s, e) => { if (!suppress && Admin) Rc("set " + rcName + " " + (c.Value ? "true" : "false")); };
            return c;
        }

        /// <summary>
        /// Builds the Easier Admin header with its pages, the separate settings tab, the player-row
        /// actions and the kill-log actions. Pages and row buttons are each given a callback that
        /// reads their feature toggle from config.
        /// </summary>
        private void BuildMenu()
        {
            var tab = PMenu.Header(Guid, "Easier Admin", "hui-p-tab-admin");

            // Weapons
            var weapons = tab.Page(Guid, "Weapons", "hui-p-slay", true, () => fWeapons.Value);
            weapons.Section(Guid, "Give a weapon", s =>
            {
                s.Dropdown("Weapon", pick, KindName);
                s.Button("Give to everyone", () => GiveAll(new[] { pick.Value.ToString() }), "hui-p-tab-players",
                    "Picks one random variant of the chosen type (Musket = any musket) and gives that same weapon to every living player.");
                s.ConfirmButton("Take from everyone", () => TakeAll(pick.Value), "hui-p-slay",
                    "Takes every variant of the chosen weapon away from every living player.");
                s.ConfirmButton("Strip everyone", StripAll, "hui-p-slay", "Removes every weapon from every living player (they keep their fists).");
                s.Toggle("Keep giving on respawn", keepGiving, "hui-p-tab-players");
                s.Toggle("Include bots", includeBots);
            });
            weapons.Section(Guid, "Loadouts", s =>
            {
                for (var i = 0; i < 3; i++)
                {
                    var k = i;
                    s.Button("Give loadout " + (k + 1), () => GiveAll(Split(loadouts[k].Value, ',')), "hui-p-tab-players",
                        "Gives loadout " + (k + 1) + " to every living player.");
                }
                for (var i = 0; i < 3; i++)
                    s.TextField("Loadout " + (i + 1), loadouts[i]);
            });

            // Fun settings
            var fun = tab.Page(Guid, "Fun Settings", "hui-p-menu-ray-gun", true, () => fFun.Value);
            fun.Section(Guid, "Switches", s =>
            {
                s.Button("Apply all to server", ApplyAllFun, null, "Sends every switch and slider as shown here, so the server matches the page (the page cannot read the server's current settings).");
                s.ConfirmButton("Reset to default", ResetFun, null, "Sends rc set default and puts every setting back.");
                s.Toggle("Allow firing", allowFiring);
                s.Toggle("Allow artillery", allowArty);
                s.Toggle("Allow blocking", allowBlock);
                s.Toggle("God mode", godMode);
                s.Toggle("Fall damage", fallDamage);
                s.Toggle("Infinite ammo", infiniteAmmo);
                s.Toggle("Explosive firearms", explosive);
                s.Toggle("Bullet drop", bulletDrop);
                s.Toggle("Infinite range", infRange);
                s.Toggle("Horse for everyone", horseAll);
                s.Toggle("Force first person", firstPerson);
            });
            fun.Section(Guid, "Sliders", s =>
            {
                s.Slider("Weapon damage", dmgScale, 0.1f, 5f, 0.1f, "0.0");
                s.Slider("Run speed", runSpeed, 0.2f, 5f, 0.1f, "0.0");
                s.Slider("Walk speed", walkSpeed, 0.2f, 5f, 0.1f, "0.0");
                s.Slider("Jump force", jumpForce, 0.2f, 10f, 0.1f, "0.0");
                s.Slider("Horse jump", horseJump, 0.2f, 5f, 0.1f, "0.0");
                s.Slider("Explosion size", explosionSize, 0.2f, 10f, 0.1f, "0.0");
                s.Slider("Explosion knockback", explosionKnock, 0f, 10f, 0.1f, "0.0");
                s.Slider("Ragdoll force", ragdoll, 0f, 10f, 0.1f, "0.0");
                s.Slider("Cannon loading speed", cannonLoad, 0.2f, 5f, 0.1f, "0.0");
            });
            fun.Section(Guid, "Scheduled command", s =>
            {
                s.Button("Schedule", () => Schedule(schedCommand.Value, schedDelay.Value), null, "Runs the command after the delay (only while you are in the server).");
                // Clears only queued scheduled commands. Debounced fun-setting sends waiting in
                // pendingSet are not touched.
                s.ConfirmButton("Cancel all", () => { scheduled.Clear(); Tell("Easier Admin: scheduled commands cancelled."); });
                s.TextField("Command (no rc)", schedCommand);
                s.Slider("Delay (seconds)", schedDelay, 5, 1800);
            });

            // Admin
            var admin = tab.Page(Guid, "Admin", "hui-p-tab-admin", true, () => fAdmin.Value);
            admin.Section(Guid, "Macros and broadcasts", s =>
            {
                s.Button("Run macro 1", () => RunMacro(0));
                s.Button("Run macro 2", () => RunMacro(1));
                for (var i = 0; i < 3; i++)
                {
                    var k = i;
                    s.Button("Broadcast " + (k + 1), () => Rc("broadcast " + Safe(broadcasts[k].Value)), null, "Sends broadcast " + (k + 1) + " to everyone.");
                }
                s.TextField("Macro 1", macroText[0]);
                s.TextField("Macro 2", macroText[1]);
                for (var i = 0; i < 3; i++) s.TextField("Broadcast " + (i + 1), broadcasts[i]);
            });
            admin.Section(Guid, "Warnings and slays", s =>
            {
                s.Button("Show tonight's warnings", ShowWarns, "hui-p-tab-admin", "Sends you a private message with every player warned tonight.");
                s.ConfirmButton("Reset warnings", () => { warns.Clear(); SaveWarns(); Tell("Warnings reset."); });
                s.Toggle("Share warnings in admin chat", shareWarns);
                s.Slider("Warnings before slay / kick", warnMax, 1, 10);
                s.TextField("Warning reason", warnReason);
                for (var i = 0; i < 3; i++) s.TextField("Slay reason " + (i + 1), slayReasons[i]);
            });
            admin.Section(Guid, "Chat alerts", s =>
            {
                s.Toggle("Chat alerts", fAlerts, "hui-p-tab-admin");
                s.Button("Clear alerts", () => alerts.Clear());
                s.Dropdown("Highlight color", alertColor);
                s.TextField("Alert words", alertWords);
                s.TextField("Watched players", watchNames);
            });
            admin.Section(Guid, "Teamkills and FIC", s =>
            {
                s.Toggle("Count teamkills", fTk, "hui-p-slay");
                s.Toggle("Alert on every teamkill", tkAlert);
                s.Toggle("Count artillery and explosions", tkArty);
                s.Toggle("Tag possible FIC kills", fFic, "hui-p-slay");
                s.Toggle("FIC alert", ficAlert);
                s.Button("Show tonight's teamkills", () => Tell(tks.Count == 0 ? "No teamkills tonight." :
                    "Teamkills tonight: " + string.Join(", ", tks.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray())), "hui-p-tab-admin");
                s.Button("Show FIC this round", () => Tell(ficCount.Count == 0 ? "No possible FIC kills yet." :
                    "Possible FIC: " + string.Join(", ", ficCount.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray())));
                s.ConfirmButton("Reset counts", () => { tks.Clear(); SaveCounts(tkStore, tks); ficCount.Clear(); Tell("Teamkill and FIC counts reset."); });
                s.Slider("Teamkills before warn / slay / kick", tkMax, 1, 10);
                s.Slider("FIC melee range (m)", ficMeleeRange, 1f, 8f, 0.5f, "0.0");
                s.Slider("FIC shooter at least (m)", ficShooterMin, 0f, 20f, 0.5f, "0.0");
            });

            // Players
            var players = tab.Page(Guid, "Players", "hui-p-tab-players", true, () => fPlayers.Value);
            players.Section(Guid, "Regiment messages", s =>
            {
                s.Button("Message regiment", () => MessageRegiment(regMessage.Value), "hui-p-players-regiment");
                s.Button("Ask to swap sides", () => MessageRegiment((regTag.Value ?? "").Trim() + " please swap sides for the remainder of the event!!"), "hui-p-players-regiment");
                s.TextField("Regiment tag", regTag);
                s.TextField("Message", regMessage);
            });
            players.Section(Guid, "Team count and side balance", s =>
            {
                s.Toggle("Show team count and side balance", teamCount, "hui-p-tab-players");
            });
            players.Section(Guid, "Teamkills and possible FIC (click a name to open their player row)", s =>
            {
                // A throwaway cfg file that is never saved: clicking a slot flips its entry,
                // which opens that player's row.
                var sess = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.CachePath, "EasierAdmin.slots.cfg"), false) { SaveOnConfigSet = false };
                for (int k = 0; k < ListSlots; k++)
                {
                    var idx = k;
                    var c = sess.Bind("Slots", "Slot" + k, Flip.A, "");
                    c.SettingChanged += (ss, e) => OpenListed(idx);
                    // The slot label comes from SlotText, and the last callback reports whether a
                    // player is listed at that index. idx is copied per iteration for the same
                    // capture reason as in AddHotkeys.
                    s.Cycle("Listed player " + (k + 1), c, v => SlotText(idx), v => SlotName(idx) != null);
                }
                s.Button("Clear the player search", () => SetSearch(""), "hui-p-tab-players", "Shows everyone in the player list again.");
            });
            BuildRecordsMenu(fun, admin, players);

            // Hotkeys page
            var ht = PMenu.ModTab(Guid, "Easier Admin", "hui-p-tab-admin", true);
            var hotkeysPage = tab.Page(Guid, "Hotkeys", "hui-p-tab-admin", true, () => fHotkeys.Value);
            hotkeysPage.Section(Guid, "Click an action, then press its key (Esc cancels, Backspace clears)", s =>
            {
                foreach (var h in hotkeys)
                {
                    var hk = h;
                    s.Button(hk.Name, () => StartListening(hk), null, "Hold Ctrl, Shift or Alt with the key for a combination.");
                }
                s.Button("Show my hotkeys", ShowHotkeys, "hui-p-tab-admin", "Sends you a private message listing every hotkey.");
                // Restores every shortcut from its bound default, so F9, F10 and F11 come back and
                // the others become unset.
                s.ConfirmButton("Reset hotkeys", () => { foreach (var h in hotkeys) h.Key.Value = (KeyboardShortcut)h.Key.DefaultValue; Tell("Hotkeys reset to defaults."); });
            });

            ht.Section(Guid, "Pages", s =>
            {
                s.Toggle("Weapons page", fWeapons);
                s.Toggle("Fun Settings page", fFun);
                s.Toggle("Admin page", fAdmin);
                s.Toggle("Players page", fPlayers);
                s.Toggle("Hotkeys", fHotkeys);
            });
            ht.Section(Guid, "Player row and kill log buttons", s =>
            {
                s.Toggle("Give weapon", fRowGive);
                s.Toggle("Give loadout 1", fRowLoadout);
                s.Toggle("Strip weapons", fRowStrip);
                s.Toggle("Quick slays", fRowSlay);
                s.Toggle("Kill log actions", fKillLog);
            });
            ht.Section(Guid, "Messages", s =>
            {
                s.Toggle("Confirm messages", fFeedback);
            });
            ht.Section(Guid, "About", s =>
            {
                s.Button("About Easier Admin", () => Tell("Easier Admin 1.4.0 by prilaria (Discord)"));
            });

            // Player row buttons
            PlayerRow.AddAction(Guid, "Give weapon", StockRowButton.Weapons, id =>
            {
                // Row action for one id. Give validates the name and, for a weapon kind, rolls a
                // fresh random variant for this player.
                Give(new[] { id }, new[] { pick.Value.ToString() });
                Tell("Gave a " + KindName(pick.Value).ToLowerInvariant() + " to player " + id + ".");
            }, () => fRowGive.Value);
            PlayerRow.AddAction(Guid, "Give loadout 1", StockRowButton.Weapons, id =>
            {
                Give(new[] { id }, Split(loadouts[0].Value, ','));
                Tell("Gave loadout 1 to player " + id + ".");
            }, () => fRowLoadout.Value);
            // The same dropAllWeapons command that StripAll sends to every target, here for the
            // row's player only.
            PlayerRow.AddAction(Guid, "Strip weapons", StockRowButton.Drop, id => { Rc("carbonPlayers dropAllWeapons " + id); Tell("Stripped the weapons of player " + id + "."); }, () => fRowStrip.Value);
            for (var i = 0; i < 3; i++)
            {
                var k = i;
                // Three slay actions, one per saved reason. The reason is read at click time, and
                // each slay is also logged to records under the player's current name and tag.
                PlayerRow.AddAction(Guid, "Slay (reason " + (k + 1) + ")", StockRowButton.Slay, id =>
                {
                    Rc("serverAdmin slay " + id + " " + Safe(slayReasons[k].Value));
                    Record("slay", NameOf(id), TagOf(id), slayReasons[k].Value);
                    Tell("Slew player " + id + ": " + slayReasons[k].Value);
                }, () => fRowSlay.Value);
            }

            // Warn and Kick (warnings) are tied to the warnings toggle. Watch in chat adds or
            // removes the player in the watched list that ChatPrefix reads.
            PlayerRow.AddAction(Guid, "Warn", StockRowButton.Drop, Warn, () => fWarn.Value);
            PlayerRow.AddAction(Guid, "Kick (warnings)", StockRowButton.Kick, id => KickWarned(id), () => fWarn.Value);
            PlayerRow.AddAction(Guid, "Watch in chat", StockRowButton.Hearing, WatchToggle, () => fAlerts.Value);

            // Kill-log actions have their own feature toggle, read through this callback.
            KillLog.EnableActions(Guid, () => fKillLog.Value);
        }

        // ---------- sending ----------
        private static bool Admin { get { return ClientRemoteConsoleAccessManager.loggedOn; } }

        /// <summary>
        /// Single-command form. The command still goes through the login check and the batching
        /// below.
        /// </summary>
        private static void Rc(string cmd)
        {
            Rc(new[] { cmd });
        }

        /// <summary>
        /// Prepares free text for use inside one rc command. A semicolon would end the command and
        /// start another, so it becomes a comma, and line breaks become spaces. Null gives an empty
        /// string.
        /// </summary>
        private static string Safe(string s)
        {
            return (s ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Sends rc commands through the P menu console. Nothing is sent without a client instance
        /// or without rc login, and the login case also sets notLoggedUntil so OnGUI shows a
        /// notice. Null and empty commands are dropped first.
        /// </summary>
        private static void Rc(IEnumerable<string> cmds)
        {
            var cm = ClientComponentReferenceManager.ClientInstance;
            if (cm == null || cm.pMenuPanel == null) { Instance.Logger.LogWarning("not in a server"); return; }
            if (!Admin)
            {
                notLoggedUntil = Time.unscaledTime + 4f;
                Instance.Logger.LogWarning("not logged in with rc login: nothing sent");
                return;
            }
            var list = cmds.Where(x => !string.IsNullOrEmpty(x)).ToList();
            // Commands go out in groups of up to eight, joined with ' ; ' behind one 'rc' prefix.
            // Giving 3 weapons to 7 players makes 21 commands, sent as three console lines of 8, 8
            // and 5.
            for (var i = 0; i < list.Count; i += 8)
                cm.pMenuPanel.ManualConsoleExecute("rc " + string.Join(" ; ", list.Skip(i).Take(8).ToArray()));
        }

        // ---------- players ----------
        private struct PlayerSnapshot
        {
            /// <summary>
            /// Snapshot of one round player made by Add. Because PlayerSnapshot is a struct,
            /// FirstOrDefault over a list of them gives a default PlayerSnapshot with null Name and
            /// Tag when no id matches, and NameOf and TagOf rely on that.
            /// </summary>
            public int Id;
            public string Name;
            public string Tag;
            public FactionCountry Faction;
            public PlayerClass Class;
            public bool Bot;
            public bool Alive;
        }

        /// <summary>
        /// Collects every round player plus the local player as snapshots, each id once. With no
        /// client or player manager it returns an empty list, so callers that act on players do
        /// nothing outside a server.
        /// </summary>
        private static List<PlayerSnapshot> Players()
        {
            var r = new List<PlayerSnapshot>();
            var cm = ClientComponentReferenceManager.ClientInstance;
            if (cm == null || cm.clientRoundPlayerManager == null) return r;
            var mgr = cm.clientRoundPlayerManager;
            var seen = new HashSet<int>();
            foreach (var p in mgr.roundPlayersList) Add(r, seen, p);
            Add(r, seen, mgr.LocalPlayer);
            return r;
        }

        /// <summary>
        /// Skips null players and ids already seen. The name prefers DisplayName, then Name, and
        /// falls back to 'Player &lt;id&gt;' when round details are missing. Missing start data
        /// gives the default faction and class.
        /// </summary>
        private static void Add(List<PlayerSnapshot> r, HashSet<int> seen, RoundPlayer p)
        {
            if (p == null || !seen.Add(p.NetworkPlayerID)) return;
            var info = p.PlayerRoundInformation;
            var d = info != null ? info.InitialDetails : null;
            r.Add(new PlayerSnapshot
            {
                Id = p.NetworkPlayerID,
                Name = d != null ? (string.IsNullOrEmpty(d.DisplayName) ? d.Name : d.DisplayName) : "Player " + p.NetworkPlayerID,
                Tag = d != null ? (d.RegimentTag ?? "") : "",
                Faction = p.PlayerStartData != null ? p.PlayerStartData.Faction : default(FactionCountry),
                Class = p.PlayerStartData != null ? p.PlayerStartData.ClassType : default(PlayerClass),
                Bot = info != null && info.IsCarbonPlayer,
                Alive = p.PlayerBase != null && p.PlayerBase.SpawnedAndAlive
            });
        }

        /// <summary>
        /// Living players, with bots left out unless Include bots is on. Every give, take and strip
        /// for everyone acts on this set.
        /// </summary>
        private static IEnumerable<int> Targets()
        {
            return Players().Where(p => p.Alive && (Instance.includeBots.Value || !p.Bot)).Select(p => p.Id);
        }

        // ---------- Give / Take ----------
        // Weapon types. "Give" picks one random variant of the chosen type by name.
        private static readonly KeyCode[] ModifierKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };
        /// <summary>
        /// Every KeyCode value, filled by Listen on first use and reused for later scans.
        /// </summary>
        private static KeyCode[] allKeys;
        /// <summary>
        /// Map from each weapon kind to its variant names, built once by the first Variants call.
        /// </summary>
        private static Dictionary<WeaponKind, string[]> kinds;
        /// <summary>
        /// lastAll holds the names rolled by the last give-all, and lastAllFor the validated list
        /// they were rolled for. RespawnWeapon uses both to give respawning players the same
        /// variant.
        /// </summary>
        private static string[] lastAll;
        private static string lastAllFor;
        private static readonly System.Random Rng = new System.Random();

        // Which type each weapon belongs to, by name.
        private static WeaponKind? KindOf(string w)
        {
            // Maps a Weapon enum name to a kind by name pattern. The order of the checks matters
            // because a later prefix would also catch an earlier special case. Rifle_Long_Rifle is
            // tested before the Rifle_ prefix, and the axe, hammer, tomahawk and fun-item names
            // before the general Sword_ prefix.
            if (w.StartsWith("Musket_")) return WeaponKind.Musket;
            if (w == "Rifle_Long_Rifle") return WeaponKind.Long_rifle;
            if (w.StartsWith("Rifle_")) return WeaponKind.Rifle;
            if (w.StartsWith("Carbine_")) return WeaponKind.Carbine;
            if (w.StartsWith("Blunderbuss_")) return WeaponKind.Blunderbuss;
            if (w.StartsWith("Pistol_")) return WeaponKind.Pistol;
            if (w.StartsWith("Axe") || w == "Sword_Battle_Axe" || w == "Sword_War_Hammer" || w == "Sword_Tomahawk")
                return WeaponKind.Axe_or_hammer;
            if (w.StartsWith("Sword_Frying_Pan") || w.EndsWith("_Bottle") || w == "Sword_Peg_Leg") return WeaponKind.Fun_item;
            if (w.StartsWith("Sword_")) return WeaponKind.Sword;
            if (w.StartsWith("Spontoon_")) return WeaponKind.Pike_or_halberd;
            if (w.StartsWith("Knife_")) return WeaponKind.Knife;
            // WW1
            if (w.StartsWith("Frontlines_"))
            {
                // Within WW1 names the no-bayonet suffix is tested first, so a no-bayonet rifle is
                // never put in the rifle kind.
                if (w.EndsWith("_No_Bayonet")) return WeaponKind.WW1_rifle_no_bayonet;
                if (w.Contains("LeeEnfield") || w.Contains("Gewehr") || w.Contains("Springfield") || w.Contains("Lebel")) return WeaponKind.WW1_rifle;
                if (w.Contains("Trench_Gun")) return WeaponKind.WW1_shotgun;
                if (w.Contains("Revolver")) return WeaponKind.WW1_revolver;
                if (w.Contains("No37") || w.Contains("Nebel")) return WeaponKind.WW1_smoke_grenade;
                if (w.Contains("Grenade") || w.Contains("granate")) return WeaponKind.WW1_grenade;
                if (w.Contains("Sword") || w.Contains("Sabre") || w.Contains("saebel")) return WeaponKind.WW1_sword;
                if (w.Contains("Club")) return WeaponKind.WW1_trench_club;
                if (w.Contains("Knife")) return WeaponKind.WW1_knife;
                if (w.Contains("Shovel")) return WeaponKind.WW1_shovel;
            }
            // A name that matches no rule has no kind and is never offered as a random variant.
            return null;
        }

        /// <summary>
        /// On the first call, builds each kind's variant list from the Weapon enum names that
        /// KindOf gives that kind and that are also WeaponType names. A kind with no such name gets
        /// an empty array, which Pick turns into null.
        /// </summary>
        private static string[] Variants(WeaponKind k)
        {
            if (kinds == null)
            {
                kinds = new Dictionary<WeaponKind, string[]>();
                foreach (WeaponKind kk in Enum.GetValues(typeof(WeaponKind)))
                    kinds[kk] = Enum.GetNames(typeof(Weapon)).Where(n => KindOf(n) == kk && IsWeapon(n)).ToArray();
            }
            return kinds[k];
        }

        // Only names that are also a WeaponType count as weapons.
        private static bool IsWeapon(string n)
        {
            // Parse accepts only a case-sensitive WeaponType name here. Any exception is read as
            // 'not a weapon'.
            try { Enum.Parse(typeof(WeaponType), n); return true; } catch { return false; }
        }

        private static string KindName(WeaponKind k)
        {
            return k.ToString().Replace("_", " ");
        }

        /// <summary>
        /// Matches a typed token to a kind ignoring case, after turning spaces and hyphens into
        /// underscores, and allows a trailing 's' on either side. 'long rifle' becomes Long_rifle,
        /// 'WW1-rifle' becomes WW1_rifle and 'Muskets' matches Musket. With no match it returns
        /// false and leaves k as Musket, which callers ignore.
        /// </summary>
        private static bool TryKind(string token, out WeaponKind k)
        {
            var t = token.Trim().Replace(" ", "_").Replace("-", "_");
            foreach (WeaponKind v in Enum.GetValues(typeof(WeaponKind)))
                if (string.Equals(v.ToString(), t, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(v.ToString(), t + "s", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(v.ToString() + "s", t, StringComparison.OrdinalIgnoreCase)) { k = v; return true; }
            k = WeaponKind.Musket;
            return false;
        }

        /// <summary>
        /// Normalises a token list. Kinds become their enum name, exact weapon names in any case
        /// become the WeaponType spelling, and blanks are dropped. Unknown names are reported in
        /// one message and skipped, so 'musket, nonsense' gives ['Musket'] and reports 'nonsense'.
        /// </summary>
        private static string[] Valid(string[] weapons)
        {
            var good = new List<string>();
            var bad = new List<string>();
            foreach (var w in weapons)
            {
                var t = w.Trim();
                if (t.Length == 0) continue;
                WeaponKind k;
                if (TryKind(t, out k)) { good.Add(k.ToString()); continue; }
                WeaponType v;
                try { v = (WeaponType)Enum.Parse(typeof(WeaponType), t, true); good.Add(v.ToString()); }
                catch { bad.Add(t); }
            }
            if (bad.Count > 0) Tell("Unknown weapon name(s), skipped: " + string.Join(", ", bad.ToArray()));
            return good.ToArray();
        }

        // A type gives one random variant. A specific weapon name gives that weapon.
        private static string Pick(string token)
        {
            WeaponKind k;
            // A token that is not a kind is returned unchanged. Give and GiveAll run Valid first,
            // so such a token is already a checked weapon name. A kind gives one random variant,
            // or null if the kind has none.
            if (!TryKind(token, out k)) return token;
            var v = Variants(k);
            return v.Length == 0 ? null : v[Rng.Next(v.Length)];
        }

        /// <summary>
        /// Builds one pickupWeapon command per player and weapon and sends them in batches. A kind
        /// token is rolled separately for every player, so two players given 'Musket' may get
        /// different muskets. GiveAll avoids this by rolling before calling here.
        /// </summary>
        private static void Give(IEnumerable<int> ids, string[] weapons)
        {
            weapons = Valid(weapons);
            var list = new List<string>();
            foreach (var id in ids)
                foreach (var w in weapons)
                {
                    var n = Pick(w);
                    if (n != null) list.Add("carbonPlayers pickupWeapon " + id + " " + n);
                }
            Rc(list);
        }

        // Display names for WW1 weapons.
        private static Dictionary<string, string> NiceWw1 = new Dictionary<string, string>
        {
            {"Frontlines_LeeEnfield_MKIII","Lee-Enfield Mk III"}, {"Frontlines_Mauser_Gewehr_98","Gewehr 98"},
            {"Frontlines_M1903_Springfield","M1903 Springfield"}, {"Frontlines_Lebel_Model_1886","Lebel 1886"},
            {"Frontlines_M1897_Trench_Gun","M1897 Trench Gun (shotgun)"}, {"Frontlines_MillsGrenade_MKII","Mills bomb (grenade)"},
            {"Frontlines_Stielhandgranate_1916","Stielhandgranate (grenade)"}, {"Frontlines_No37_MKI","No. 37 smoke grenade"},
            {"Frontlines_HandNebelBombe","Nebelbombe (smoke grenade)"}, {"Frontlines_M1882_Sabre_d_officier","M1882 officer sabre"},
            {"Frontlines_M1889_infantrie_saebel","M1889 infantry sabre"}, {"Frontlines_CentralPower_Shovel","Central Powers shovel"}
        };

        /// <summary>
        /// Display name for a weapon. WW1 names lose the Frontlines_ prefix, use the table where an
        /// entry exists and get a no-bayonet note, so 'Frontlines_LeeEnfield_MKIII_No_Bayonet'
        /// gives 'WW1 Lee-Enfield Mk III (no bayonet)'.
        /// </summary>
        private static string Nice(string w)
        {
            if (w.StartsWith("Frontlines_"))
            {
                var bare = w.EndsWith("_No_Bayonet") ? w.Substring(0, w.Length - "_No_Bayonet".Length) : w;
                string name;
                if (!NiceWw1.TryGetValue(bare, out name)) name = bare.Substring("Frontlines_".Length).Replace("_", " ");
                return "WW1 " + name + (bare != w ? " (no bayonet)" : "");
            }
            // Other names lose a few type prefixes, and underscores become spaces, so
            // 'Sword_Frying_Pan' gives 'Frying Pan'.
            return w.Replace("Spontoon_", "").Replace("Sword_", "").Replace("Axe2H_", "").Replace("Axe1H_", "").Replace("_", " ");
        }

        private static string Describe(string w)
        {
            WeaponKind k;
            if (!TryKind(w, out k)) return Nice(w);
            return KindName(k).ToLowerInvariant();
        }

        /// <summary>
        /// Validates the tokens, rolls each kind once and gives the same rolled names to every
        /// target, so a give-all of Musket hands everyone the same musket. The targets are read
        /// first, and an empty validated list stops with a message.
        /// </summary>
        private static void GiveAll(string[] weapons)
        {
            var ids = Targets().ToList();
            weapons = Valid(weapons);
            if (weapons.Length == 0) { Tell("Nothing to give: the loadout is empty or has no valid weapon names."); return; }
            var rolled = weapons.Select(Pick).Where(w => w != null).ToArray();
            lastAll = rolled;
            // Records which request the roll belongs to. A single-kind give of the chosen weapon
            // stores 'Musket', which RespawnWeapon can match, while a loadout such as
            // 'Musket,Pistol' never equals one kind name.
            lastAllFor = string.Join(",", weapons);
            Give(ids, rolled);
            Tell("Gave " + string.Join(", ", rolled.Select(Nice).ToArray()) + " to " + ids.Count + " living players.");
        }

        // Respawning players get the same weapons as the last give-all when it was for the chosen type.
        private static string[] RespawnWeapon()
        {
            // Returns the same variants as the last matching give-all, or else the chosen kind,
            // which Give then rolls per player.
            if (lastAll != null && lastAllFor == Instance.pick.Value.ToString()) return lastAll;
            return new[] { Instance.pick.Value.ToString() };
        }

        /// <summary>
        /// Sends one dropWeapon command per target and variant of the kind, whether or not the
        /// player carries it. With 10 variants and 40 players that is 400 commands, sent as 50
        /// batches of eight.
        /// </summary>
        private static void TakeAll(WeaponKind k)
        {
            var ids = Targets().ToList();
            var v = Variants(k);
            Rc(ids.SelectMany(id => v.Select(w => "carbonPlayers dropWeapon " + id + " " + w)));
            Tell("Took every " + KindName(k).ToLowerInvariant() + " from " + ids.Count + " living players.");
        }

        private static void StripAll()
        {
            var ids = Targets().ToList();
            Rc(ids.Select(id => "carbonPlayers dropAllWeapons " + id));
            Tell("Stripped the weapons of " + ids.Count + " living players.");
        }

        /// <summary>
        /// Private-messages each non-bot player whose trimmed regiment tag equals the configured
        /// tag, ignoring case. A blank tag stops with a prompt, and bots are left out whatever
        /// Include bots says.
        /// </summary>
        private static void MessageRegiment(string text)
        {
            var tag = (Instance.regTag.Value ?? "").Trim();
            if (tag.Length == 0) { Tell("Set a regiment tag first."); return; }
            var ids = Players().Where(p => !p.Bot && string.Equals(p.Tag.Trim(), tag, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToList();
            Rc(ids.Select(id => "serverAdmin privateMessage " + id + " " + Safe(text)));
            Tell(ids.Count == 0 ? "Nobody wearing the tag " + tag + " is in the server." : "Messaged " + ids.Count + " players in " + tag + ".");
        }

        // ---------- hotkeys ----------
        private void StartListening(Hotkey h)
        {
            // Arms Listen for this hotkey for 10 seconds of unscaled time. Update calls Listen
            // each frame until it finishes.
            listening = h;
            listenUntil = Time.unscaledTime + 10f;
            Tell("Press the key for: " + h.Name + " (now " + KeyText(h.Key.Value) + "). Esc cancels, Backspace clears.");
        }

        /// <summary>
        /// Lists only actions whose shortcut has a main key set.
        /// </summary>
        private void ShowHotkeys()
        {
            var set = hotkeys.Where(h => h.Key.Value.MainKey != KeyCode.None).Select(h => KeyText(h.Key.Value) + " = " + h.Name).ToArray();
            Tell(set.Length == 0 ? "No hotkeys set." : "Hotkeys: " + string.Join(" | ", set));
        }

        /// <summary>
        /// Runs each frame while a hotkey waits for a key. Timeout, Esc and Backspace are handled
        /// before the key scan, so Esc and Backspace can never become a hotkey.
        /// </summary>
        private void Listen()
        {
            if (Time.unscaledTime > listenUntil) { Tell("Hotkey not changed (no key pressed)."); listening = null; return; }
            if (!Input.anyKeyDown) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Tell("Hotkey not changed."); listening = null; return; }
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                listening.Key.Value = KeyboardShortcut.Empty;
                Tell(listening.Name + ": cleared.");
                listening = null;
                return;
            }
            if (allKeys == null) allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            foreach (var key in allKeys)
            {
                // Skips the left and right mouse buttons and bare modifier keys, so a menu click
                // is not taken as the key and a modifier never becomes the main key.
                if (key == KeyCode.None || key == KeyCode.Mouse0 || key == KeyCode.Mouse1 || ModifierKeys.Contains(key) || !Input.GetKeyDown(key)) continue;
                var mods = new List<KeyCode>();
                // Either side of Ctrl, Shift or Alt is stored as the left key, so the left and
                // right modifiers make the same shortcut.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) mods.Add(KeyCode.LeftControl);
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) mods.Add(KeyCode.LeftShift);
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) mods.Add(KeyCode.LeftAlt);
                var shortcut = new KeyboardShortcut(key, mods.ToArray());
                // A combination belongs to one action at a time. Any other hotkey with exactly
                // this shortcut is cleared, with a message saying so.
                foreach (var h in hotkeys)
                    if (h != listening && h.Key.Value.Equals(shortcut))
                    {
                        h.Key.Value = KeyboardShortcut.Empty;
                        Tell(KeyText(shortcut) + " was on '" + h.Name + "', moved it.");
                    }
                // These keys are not blocked. The code only notes that another admin mod also uses
                // them.
                if (key == KeyCode.F6 || key == KeyCode.LeftBracket || key == KeyCode.RightBracket)
                    Tell("Note: " + key + " is also used by AdminHelper.");
                listening.Key.Value = shortcut;
                Tell(listening.Name + " = " + KeyText(shortcut));
                listening = null;
                return;
            }
        }

        /// <summary>
        /// True while a legacy or TextMeshPro input field has UI focus. Update skips hotkeys then,
        /// so typing into a field does not fire them.
        /// </summary>
        private static bool Typing()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            return go != null && (go.GetComponent<UnityEngine.UI.InputField>() != null || go.GetComponent<TMPro.TMP_InputField>() != null);
        }

        // ---------- fun settings: game defaults and batching ----------
        private readonly Dictionary<string, KeyValuePair<float, string>> pendingSet = new Dictionary<string, KeyValuePair<float, string>>();

        /// <summary>
        /// Puts every fun setting back to its bound default without sending anything, since
        /// suppress makes the Fun and FunB handlers skip. The finally clears suppress even if a
        /// setter throws.
        /// </summary>
        private void ResetFunDisplay()
        {
            suppress = true;
            try
            {
                foreach (var c in new[] { runSpeed, jumpForce, explosionSize, explosionKnock, ragdoll, dmgScale, walkSpeed, horseJump, cannonLoad })
                    c.Value = (float)c.DefaultValue;
                foreach (var c in new[] { explosive, infiniteAmmo, godMode, fallDamage, allowFiring, allowArty, allowBlock, bulletDrop, infRange, horseAll, firstPerson })
                    c.Value = (bool)c.DefaultValue;
            }
            finally { suppress = false; }
        }

        // No command reads the server's fun settings back, so this sets the server to exactly
        // what the page is showing: every switch and slider.
        private void ApplyAllFun()
        {
            // Sends all twenty fun settings in one batch, with floats formatted as in Fun. Twenty
            // commands go out as three console lines of 8, 8 and 4.
            var c = CultureInfo.InvariantCulture;
            Rc(new List<string>
            {
                "set characterRunSpeed " + runSpeed.Value.ToString("0.##", c),
                "set characterJumpForce " + jumpForce.Value.ToString("0.##", c),
                "set explosionScaleMultiplier " + explosionSize.Value.ToString("0.##", c),
                "set explosionKnockbackForceMultiplier " + explosionKnock.Value.ToString("0.##", c),
                "set ragdollForceMultiplier " + ragdoll.Value.ToString("0.##", c),
                "set characterExplosiveFirearms " + (explosive.Value ? "true" : "false"),
                "set characterInfiniteFirearmAmmo " + (infiniteAmmo.Value ? "true" : "false"),
                "set characterGodMode " + (godMode.Value ? "true" : "false"),
                "set characterFallDamageEnabled " + (fallDamage.Value ? "true" : "false"),
                "set allowFiring " + (allowFiring.Value ? "true" : "false"),
                "set allowArtyFiring " + (allowArty.Value ? "true" : "false"),
                "set characterWeaponDamageScale " + dmgScale.Value.ToString("0.##", c),
                "set characterWalkSpeed " + walkSpeed.Value.ToString("0.##", c),
                "set vehicleJumpHeightMultiplier " + horseJump.Value.ToString("0.##", c),
                "set cannonLoadingSpeedMultiplier " + cannonLoad.Value.ToString("0.##", c),
                "set allowBlocking " + (allowBlock.Value ? "true" : "false"),
                "set characterWeaponFirearmApplyDrop " + (bulletDrop.Value ? "true" : "false"),
                "set characterWeaponInfiniteRange " + (infRange.Value ? "true" : "false"),
                "set vehicleHorseForAll " + (horseAll.Value ? "true" : "false"),
                "set forceFirstPersonMode " + (firstPerson.Value ? "true" : "false"),
            });
            Tell("Sent every fun setting to the server.");
        }

        /// <summary>
        /// Sends 'set default' to the server, then resets the page to its bound defaults without
        /// sending each value again.
        /// </summary>
        private void ResetFun()
        {
            Rc("set default");
            ResetFunDisplay();
            Tell("Game settings reset to default.");
        }

        /// <summary>
        /// Splits on the separator, trims each piece and drops empty ones. Null gives an empty
        /// array, and 'a ; ;b' split on ';' gives ['a','b'].
        /// </summary>
        private static string[] Split(string s, char sep = ',')
        {
            return (s ?? "").Split(sep).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        // ---------- scheduler ----------
        private readonly List<KeyValuePair<float, string>> scheduled = new List<KeyValuePair<float, string>>();

        /// <summary>
        /// Runs macro i as ';'-separated commands. The text is split here and Safe is not applied,
        /// so each piece is sent as a command of its own.
        /// </summary>
        private void RunMacro(int i)
        {
            var cmds = Split(macroText[i].Value, ';');
            if (cmds.Length == 0) { Tell("Macro " + (i + 1) + " is empty."); return; }
            Rc(cmds);
            Tell("Ran macro " + (i + 1) + ".");
        }

        /// <summary>
        /// Queues the command text with a due time in game time. The text given here is what runs,
        /// so later edits to the field do not change a queued command.
        /// </summary>
        private void Schedule(string cmd, int delay)
        {
            if (string.IsNullOrEmpty((cmd ?? "").Trim())) { Tell("Type a command first."); return; }
            scheduled.Add(new KeyValuePair<float, string>(Time.time + delay, cmd));
            Tell("Scheduled in " + delay + " s: " + cmd);
        }

        // ---------- warnings ----------
        private static string NameOf(int id)
        {
            // Current display name for an id. When no player has that id, the default
            // PlayerSnapshot has a null Name, so 'Player <id>' is used.
            return Players().FirstOrDefault(x => x.Id == id).Name ?? "Player " + id;
        }

        // A night runs until 6 in the morning.
        private static string Today()
        {
            // Date of the current night. Subtracting six hours makes 02:00 belong to the previous
            // day's night, while 07:00 counts as the current day.
            return DateTime.Now.AddHours(-6d).ToString("yyyy-MM-dd");
        }

        private void LoadWarns()
        {
            LoadCounts(warnStore, warns);
        }

        private static void SaveWarns()
        {
            SaveCounts(Instance.warnStore, warns);
        }

        /// <summary>
        /// Clears the dictionary, then reads 'date|name=count;name=count' into it only when the
        /// stored date equals Today(); this is how counts start fresh each night. Entries with no
        /// '=', an empty name or a non-numeric count are skipped.
        /// </summary>
        private static void LoadCounts(ConfigEntry<string> store, Dictionary<string, int> d)
        {
            d.Clear();
            var parts = (store.Value ?? "").Split('|');
            if (parts.Length < 2 || parts[0] != Today()) return;
            foreach (var e in parts[1].Split(';'))
            {
                // The last '=' splits name from count. SaveCounts strips '=' from names, so that
                // split always falls before the count.
                var i = e.LastIndexOf('=');
                int n;
                if (i > 0 && int.TryParse(e.Substring(i + 1), out n)) d[e.Substring(0, i)] = n;
            }
        }

        /// <summary>
        /// Writes today's date and every entry, with ';', '|' and '=' removed from names so that
        /// LoadCounts can split the string again.
        /// </summary>
        private static void SaveCounts(ConfigEntry<string> store, Dictionary<string, int> d)
        {
            store.Value = Today() + "|" + string.Join(";", d.Select(k => k.Key.Replace(";", "").Replace("|", "").Replace("=", "") + "=" + k.Value).ToArray());
        }

        private static void ShowWarns()
        {
            Tell(warns.Count == 0 ? "No warnings tonight." :
                "Warnings tonight: " + string.Join(", ", warns.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray()));
        }

        /// <summary>
        /// Adds one warning to the player's name-keyed count and saves it, then messages the player
        /// with n/max and the reason, shares it in admin chat when sharing is on, logs it to
        /// records and confirms. At or above the limit it opens a slay/kick offer. Counts follow
        /// the name, not the id, so a player who rejoins keeps tonight's count.
        /// </summary>
        private void Warn(int id)
        {
            // If the saved string is from an earlier night, tonight's count starts from empty.
            if ((warnStore.Value ?? "").Split('|')[0] != Today()) warns.Clear();
            var name = NameOf(id);
            int n;
            warns.TryGetValue(name, out n);
            n++;
            warns[name] = n;
            SaveWarns();
            var max = warnMax.Value;
            // With a limit of 3, a second warning reads 'Admin warning 2/3: <reason>'.
            Rc("serverAdmin privateMessage " + id + " Admin warning " + n + "/" + max + ": " + Safe(warnReason.Value));
            // Other admins' ChatPrefix parses this exact '[EA] WARN n/max name (#id)' shape, so
            // this text and that regex must change together.
            AdminChat("[EA] WARN " + n + "/" + max + " " + name + " (#" + id + "): " + warnReason.Value);
            Record("warn", name, TagOf(id), warnReason.Value);
            Tell("Warned " + name + " (" + Ordinal(n) + " warning).");
            if (n >= max) Offer(id, name, n);
        }

        /// <summary>
        /// English ordinal suffix. The n % 100 check gives 11, 12 and 13 (and 111 and so on) 'th',
        /// and otherwise the last digit decides: 1st, 22nd, 13th, 104th.
        /// </summary>
        private static string Ordinal(int n)
        {
            var t = n % 100;
            var suffix = t >= 11 && t <= 13 ? "th" : n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th";
            return n + suffix;
        }

        /// <summary>
        /// Opens a 30-second slay-or-kick offer for a warning limit, with no Warn button, and posts
        /// an alert line. It replaces any offer already showing.
        /// </summary>
        private static void Offer(int id, string name, int n)
        {
            offerId = id;
            offerName = name;
            offerUntil = Time.unscaledTime + 30f;
            offerWarn = false;
            offerText = "<b>" + name + "</b> has had their <b>" + Ordinal(n) + "</b> warning. Slay or kick?";
            offerReason = "Too many warnings: " + Instance.warnReason.Value;
            AddAlert("<color=#ff6a5a><b>" + Ordinal(n) + " warning</b></color> " + name);
        }

        /// <summary>
        /// Opens the same 30-second offer for a teamkill limit, with a Warn button while warnings
        /// are on. It adds no alert line of its own.
        /// </summary>
        private static void OfferTk(int id, string name, int n)
        {
            offerId = id;
            offerName = name;
            offerUntil = Time.unscaledTime + 30f;
            offerWarn = Instance.fWarn.Value;
            offerText = "<b>" + name + "</b> has <b>" + n + "</b> teamkills tonight. Warn, slay or kick?";
            offerReason = "Teamkilling (" + n + " teamkills)";
        }

        /// <summary>
        /// Kicks only players already at the warning limit, and only on a second click for the same
        /// player within five seconds. A first click, or a click after the deadline, only arms the
        /// kick, and clicking for another player re-arms it for that player.
        /// </summary>
        private void KickWarned(int id)
        {
            var name = NameOf(id);
            int n;
            warns.TryGetValue(name, out n);
            if (n < warnMax.Value)
            {
                Tell(name + " has " + n + " of " + warnMax.Value + " warnings. Warn first, or kick from the normal Kick button.");
                return;
            }
            if (kickArmId != id || Time.unscaledTime > kickArmUntil)
            {
                kickArmId = id;
                kickArmUntil = Time.unscaledTime + 5f;
                Tell("Click Kick (warnings) again within 5 seconds to kick " + name + ".");
                AddAlert("Click <b>Kick (warnings)</b> again to kick " + name);
                return;
            }
            kickArmId = -1;
            Rc("serverAdmin kick " + id + " " + n + " warnings: " + Safe(warnReason.Value));
            AdminChat("[EA] KICKED " + name + " after " + n + " warnings");
            Record("kick", name, TagOf(id), n + " warnings: " + warnReason.Value);
            Tell("Kicked " + name + ".");
        }

        /// <summary>
        /// When sharing is on, posts the text to admin chat by writing the chat packet and sending
        /// it as an RPC to the server. Failures are logged and ignored, so the warning or kick
        /// itself still goes ahead.
        /// </summary>
        private static void AdminChat(string text)
        {
            if (!Instance.shareWarns.Value) return;
            try
            {
                uLink.NetworkView view = uLinkNetworkConnectionsCollection.LocalNetworkView;
                uLink.BitStream stream = view.ObtainBitstreamForRPC();
                SendChatMessagePacket.WriteBitStream(stream, text, (int)TextChatChannel.Admin);
                view.SendRPCToServer("scm", stream);
            }
            catch (Exception e) { Instance.Logger.LogWarning("admin chat: " + e.Message); }
        }

        // ---------- chat alerts ----------
        private void WatchToggle(int id)
        {
            // Adds the player's current name to the watched list, or removes every
            // case-insensitive copy of it, then writes the list back comma-separated.
            var name = NameOf(id);
            var list = Split(watchNames.Value, ',').ToList();
            if (list.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
            {
                list.RemoveAll(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
                Tell("Stopped watching " + name + " in chat.");
            }
            else
            {
                list.Add(name);
                Tell("Watching " + name + " in chat.");
            }
            watchNames.Value = string.Join(", ", list.ToArray());
        }

        /// <summary>
        /// Returns the highlight color as RRGGBB hex, lightened toward white by a fraction clamped
        /// to 0..1. A custom value gets a '#' if it lacks one, and an unparsable value or a call
        /// before Awake keeps the built-in default. A lighten of 0.45 moves each channel 45% of the
        /// way to white.
        /// </summary>
        private static string AlertHex(float lighten)
        {
            var color = new Color(1f, 0.8f, 0.2f);
            if (Instance != null)
            {
                var hex = Instance.alertColor.Value == AlertColor.Custom ? (Instance.alertCustom.Value ?? "").Trim() : AlertPresets[Instance.alertColor.Value];
                if (hex.Length > 0 && hex[0] != '#') hex = "#" + hex;
                Color parsed;
                if (ColorUtility.TryParseHtmlString(hex, out parsed)) color = parsed;
            }
            color = Color.Lerp(color, Color.white, Mathf.Clamp01(lighten));
            color.a = 1f;
            return ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Puts a timestamped line on top, keeps at most six lines and gives each 25 seconds on
        /// screen.
        /// </summary>
        private static void AddAlert(string text)
        {
            alerts.Insert(0, new Alert { Until = Time.unscaledTime + 25f, Text = DateTime.Now.ToString("HH:mm") + "  " + text });
            if (alerts.Count > 6) alerts.RemoveAt(alerts.Count - 1);
        }

        /// <summary>
        /// Removes anything between &lt; and &gt;, so rich-text tags do not take part in matching
        /// or truncation. Null becomes empty.
        /// </summary>
        private static string Clean(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
        }

        /// <summary>
        /// Harmony prefix on the chat handler. textEntry is passed by ref, so wrapping it here
        /// changes what the chat shows. It only acts for a logged-in admin, and it catches every
        /// exception so chat itself keeps working.
        /// </summary>
        private static void ChatPrefix(int playerID, ref string textEntry, TextChatEntryType entryType, TextChatChannel channel)
        {
            try
            {
                if (Instance == null || !Admin || string.IsNullOrEmpty(textEntry)) return;
                var plain = Clean(textEntry);
                // Warnings shared by other admins through admin chat.
                if (channel == TextChatChannel.Admin && plain.Contains("[EA] WARN "))
                {
                    // Matches '[EA] WARN n/max name (#id)' as written by Warn on another client.
                    // Lines from the local player are ignored because Warn already counted them.
                    var m = System.Text.RegularExpressions.Regex.Match(plain, @"\[EA\] WARN (\d+)/(\d+) (.+?) \(#(\d+)\)");
                    if (m.Success && playerID != LocalId())
                    {
                        var n = int.Parse(m.Groups[1].Value);
                        var name = m.Groups[3].Value;
                        int had;
                        warns.TryGetValue(name, out had);
                        // A shared count only raises the local one, so late or repeated messages
                        // never lower a count. The offer uses the limit from the message, which is
                        // the sender's setting.
                        if (n > had) { warns[name] = n; SaveWarns(); }
                        if (n >= int.Parse(m.Groups[2].Value)) Offer(int.Parse(m.Groups[4].Value), name, n);
                    }
                    // Shared-warning lines are never highlighted as alerts, whether or not they
                    // matched.
                    return;
                }
                // Only entries of the default entry type count as player chat. Callouts are
                // checked before the alert switch, so callout cards still work with alerts off.
                var isPlayerChat = entryType == default(TextChatEntryType);
                if (isPlayerChat && playerID >= 0 && playerID != LocalId()) CheckCallout(playerID, plain);
                if (!Instance.fAlerts.Value || !isPlayerChat || playerID < 0 || playerID == LocalId()) return;
                var sender = NameOf(playerID);
                var lower = plain.ToLowerInvariant();
                string why = null;
                // A watched sender wins. Otherwise the first alert word found as a whole word
                // decides: the pattern needs a non-word character or an end on each side, so 'tk'
                // matches 'tk res' but not 'tkd'.
                if (Split(Instance.watchNames.Value, ',').Any(w => string.Equals(w, sender, StringComparison.OrdinalIgnoreCase))) why = "watched";
                if (why == null)
                    foreach (var w in Split(Instance.alertWords.Value, ','))
                        if (System.Text.RegularExpressions.Regex.IsMatch(lower, "(^|\\W)" + System.Text.RegularExpressions.Regex.Escape(w.ToLowerInvariant()) + "($|\\W)")) { why = w; break; }
                if (why == null) return;
                // Appending 55 to the six-digit hex gives an eight-digit color whose last pair
                // sets the mark's transparency. The text itself is drawn 45% lighter.
                textEntry = "<mark=#" + AlertHex(0f) + "55><color=#" + AlertHex(0.45f) + ">" + textEntry + "</color></mark>";
                AddAlert("<color=#" + AlertHex(0f) + ">" + sender + "</color> (" + channel + "): " + (plain.Length > 90 ? plain.Substring(0, 90) + "..." : plain));
            }
            catch (Exception e) { Instance.Logger.LogWarning("chat alert: " + e.Message); }
        }

        /// <summary>
        /// Network id of the local player, or -2 when there is none, a value that does not match a
        /// real sender id.
        /// </summary>
        private static int LocalId()
        {
            var cm = ClientComponentReferenceManager.ClientInstance;
            if (cm == null || cm.clientRoundPlayerManager == null || cm.clientRoundPlayerManager.LocalPlayer == null) return -2;
            return cm.clientRoundPlayerManager.LocalPlayer.NetworkPlayerID;
        }

        // ---------- teamkills, FIC and FOL from the kill feed ----------
        private static void ScorePrefix(ClientRoundPlayer killer, ClientRoundPlayer victim, ScorableAction scorableAction)
        {
            // Harmony prefix on the score display. For a player-kills-player action it stores the
            // death, sends teamkills to TrackTk and stops there. Shots at enemies go on to the FOL
            // and FIC checks, while melee and other enemy kills only have their death stored.
            killLogTag = null;
            try
            {
                if (Instance == null || !Admin || killer == null || victim == null || killer == victim) return;
                var kill = scorableAction as PlayerKilledPlayerScorableAction;
                if (kill == null) return;
                var death = RememberDeath(killer, victim, kill);
                var sameFaction = killer.PlayerStartData != null && victim.PlayerStartData != null && killer.PlayerStartData.Faction == victim.PlayerStartData.Faction;
                // A teamkill is either flagged by the game or a kill within one faction, and such
                // kills never reach the FIC or FOL checks.
                if (kill.TeamKill || sameFaction)
                {
                    if (Instance.fTk.Value) TrackTk(killer, victim, kill, death);
                    return;
                }
                if (kill.KilledMethod != KilledMethod.Shot) return;
                if (killer.PlayerStartData == null || victim.PlayerStartData == null) return;
                if (victim.PlayerTransform == null || killer.PlayerTransform == null) return;
                var vp = victim.PlayerTransform.position;
                // Uses the kill's own distance when it is positive, otherwise the gap between the
                // two current positions.
                var dist = kill.Distance > 0f ? kill.Distance : Vector3.Distance(killer.PlayerTransform.position, vp);
                death.Dist = dist;
                var mgr = ClientComponentReferenceManager.ClientInstance.clientRoundPlayerManager;
                var side = killer.PlayerStartData.Faction;
                // Living, spawned players of the killer's faction, with the local player included
                // and the victim left out. The killer is in this list, so CheckFol and the FIC
                // loop skip it themselves.
                var sameSide = mgr.roundPlayersList.Cast<RoundPlayer>().Concat(new RoundPlayer[] { mgr.LocalPlayer })
                    .Where(p => p != null && p != victim && p.PlayerBase != null && p.PlayerBase.SpawnedAndAlive &&
                                p.PlayerStartData != null && p.PlayerStartData.Faction == side && p.PlayerTransform != null).ToList();
                // FOL runs before the FIC distance test, so a close-range shot can still be tagged
                // FOL.
                if (Instance.fFol.Value) CheckFol(killer, victim, sameSide, death);
                // FIC needs the shooter at least ficShooterMin from the victim. With a 3 m range
                // and a 4 m minimum, a kill at 25 m with a teammate 2.1 m from the victim is
                // tagged. A kill at 3.5 m, or one where the nearest teammate stands 3.2 m away, is
                // not.
                if (!Instance.fFic.Value || dist < Instance.ficShooterMin.Value) return;
                string closest = null;
                // Starts at the melee range so that only teammates within it count. The nearest
                // one is named in the alert and the record.
                float best = Instance.ficMeleeRange.Value;
                foreach (var p in sameSide)
                {
                    if (p == killer) continue;
                    var d = Vector3.Distance(p.PlayerTransform.position, vp);
                    if (d <= best) { best = d; closest = PName(p); }
                }
                if (closest == null) return;
                var name = PName(killer);
                int had;
                ficCount.TryGetValue(name, out had);
                ficCount[name] = had + 1;
                // Appended so that an FOL tag set just before stays beside it.
                killLogTag += " <color=#ff4a3d><b>[FIC?]</b></color>";
                death.Tags += " FIC?";
                Record("fic", name, death.KillerTag, "shot " + death.Victim + " at " + dist.ToString("0") + " m while " + closest + " was in melee with them", null, EventRef(death.Victim));
                if (Instance.ficAlert.Value)
                    AddAlert("<color=#ff4a3d><b>FIC?</b></color> " + name + " shot " + PName(victim) + " at " + dist.ToString("0") + " m, " + closest + " was " + best.ToString("0.0") + " m from them (" + (had + 1) + " this round)");
            }
            catch (Exception e) { Instance.Logger.LogWarning("fic: " + e.Message); }
        }

        /// <summary>
        /// Counts a teamkill for the killer's name: shots and melee always, other methods only with
        /// Count artillery on. The count resets when the saved date is not tonight and is saved at
        /// once. It tags the kill-log row and the death, goes to records and, from the limit on,
        /// reopens the warn/slay/kick offer at every further teamkill.
        /// </summary>
        private static void TrackTk(ClientRoundPlayer killer, ClientRoundPlayer victim, PlayerKilledPlayerScorableAction kill, Death death)
        {
            if (kill.KilledMethod != KilledMethod.Shot && kill.KilledMethod != KilledMethod.Melee && !Instance.tkArty.Value) return;
            if ((Instance.tkStore.Value ?? "").Split('|')[0] != Today()) tks.Clear();
            var name = PName(killer);
            int n;
            tks.TryGetValue(name, out n);
            n++;
            tks[name] = n;
            SaveCounts(Instance.tkStore, tks);
            // Assigned, not appended, so a teamkill row carries only the TK tag.
            killLogTag = " <color=#ff9a3d><b>[TK " + n + "]</b></color>";
            var how = kill.KilledMethod == KilledMethod.Shot ? "shot" : kill.KilledMethod == KilledMethod.Melee ? "melee" : kill.KilledMethod.ToString();
            death.Tags += " TK";
            Record("tk", name, death.KillerTag, how + " " + death.Victim, null, EventRef(death.Victim));
            if (Instance.tkAlert.Value)
                AddAlert("<color=#ff9a3d><b>Teamkill</b></color> " + name + " killed " + PName(victim) + " (" + how + ", " + Ordinal(n) + " tonight)");
            if (n >= Instance.tkMax.Value) OfferTk(killer.NetworkPlayerID, name, n);
        }

        // ---------- listed players (Players page) ----------
        private static List<Listed> ListNow()
        {
            // Returns the cached list while it is under 0.2 s old. Otherwise it drops stale
            // teamkills, merges the names in tks and ficCount and sorts by total, then teamkills,
            // then name. A player with 2 TK and 0 FIC ranks above one with 1 TK and 1 FIC.
            if (listCache != null && Time.unscaledTime - listAt < 0.2f) return listCache;
            if ((Instance.tkStore.Value ?? "").Split('|')[0] != Today()) tks.Clear();
            listCache = new HashSet<string>(tks.Keys.Concat(ficCount.Keys), StringComparer.OrdinalIgnoreCase)
                .Select(n =>
                {
                    int tk, fic;
                    tks.TryGetValue(n, out tk);
                    ficCount.TryGetValue(n, out fic);
                    return new Listed { Name = n, Tk = tk, Fic = fic };
                })
                .Where(x => x.Tk + x.Fic > 0)
                .OrderByDescending(x => x.Tk + x.Fic).ThenByDescending(x => x.Tk).ThenBy(x => x.Name)
                .ToList();
            listAt = Time.unscaledTime;
            return listCache;
        }

        /// <summary>
        /// Name in slot k, or null when fewer players are listed.
        /// </summary>
        private static string SlotName(int k)
        {
            var list = ListNow();
            return k >= list.Count ? null : list[k].Name;
        }

        /// <summary>
        /// Label for slot k, such as '1. Name  (2 TK tonight, 1 FIC? this round)', with '- left'
        /// when nobody of that name is in the server. With an empty list, slot 0 shows a hint and
        /// the other slots a dash.
        /// </summary>
        private static string SlotText(int k)
        {
            var list = ListNow();
            if (k >= list.Count) return k == 0 ? "No teamkills or possible FIC yet" : "-";
            var x = list[k];
            var parts = new List<string>();
            if (x.Tk > 0) parts.Add(x.Tk + " TK tonight");
            if (x.Fic > 0) parts.Add(x.Fic + " FIC? this round");
            var here = Players().Any(p => string.Equals(p.Name, x.Name, StringComparison.OrdinalIgnoreCase));
            return (k + 1) + ". " + x.Name + "  (" + string.Join(", ", parts.ToArray()) + ")" + (here ? "" : "  - left");
        }

        /// <summary>
        /// Opens the listed player's row. It switches the P menu to the players tab and filters the
        /// list by the player's id, then TickOpenRow expands the row 0.15 s later instead of at
        /// once.
        /// </summary>
        private static void OpenListed(int k)
        {
            var name = SlotName(k);
            if (name == null) return;
            var found = Players().Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0) { Tell(name + " is not in the server any more."); return; }
            try
            {
                // Turns on the first loaded tab button whose tab type is the enum default. A
                // failure is only logged, and the search is still set.
                foreach (var tabButton in Resources.FindObjectsOfTypeAll<PMenuTabButton>())
                    if (tabButton != null && tabButton.gameObject.scene.IsValid() && tabButton.tabType == default(PMenuTabType) && tabButton.toggle != null)
                    {
                        tabButton.toggle.isOn = true;
                        break;
                    }
            }
            catch (Exception e) { Instance.Logger.LogWarning("players tab: " + e.Message); }
            // Filters by the id of the first player found with that name.
            SetSearch(found[0].Id.ToString());
            openId = found[0].Id;
            openAt = Time.unscaledTime + 0.15f;
            Tell("Showing " + name + "'s row (use Clear the player search to see everyone again).");
        }

        /// <summary>
        /// First players control panel that belongs to a loaded scene, skipping assets that
        /// FindObjectsOfTypeAll also returns.
        /// </summary>
        private static UIRoundPlayersControlPanel PlayersPanel()
        {
            foreach (var panel in Resources.FindObjectsOfTypeAll<UIRoundPlayersControlPanel>())
                if (panel != null && panel.gameObject.scene.IsValid()) return panel;
            return null;
        }

        private static void SetSearch(string text)
        {
            var panel = PlayersPanel();
            if (panel == null || panel.searchFilterInputField == null) { Tell("Couldn't find the player list."); return; }
            panel.searchFilterInputField.text = text;
        }

        /// <summary>
        /// One-shot: openId is cleared before the lookup, so a row that is not found is not tried
        /// again.
        /// </summary>
        private static void TickOpenRow()
        {
            if (openId < 0 || Time.unscaledTime < openAt) return;
            var id = openId;
            openId = -1;
            try
            {
                var panel = PlayersPanel();
                if (panel == null) return;
                foreach (var row in RowsField(panel))
                    if (row.Key != null && row.Key.NetworkPlayerID == id && row.Value != null)
                    {
                        row.Value.SetExpandedPanelState(true);
                        break;
                    }
            }
            catch (Exception e) { Instance.Logger.LogWarning("open row: " + e.Message); }
        }

        /// <summary>
        /// Same naming rule as Add for a live RoundPlayer: DisplayName, then Name, then 'Player
        /// &lt;id&gt;'.
        /// </summary>
        private static string PName(RoundPlayer p)
        {
            var d = p.PlayerRoundInformation != null ? p.PlayerRoundInformation.InitialDetails : null;
            if (d == null) return "Player " + p.NetworkPlayerID;
            return !string.IsNullOrEmpty(d.DisplayName) ? d.DisplayName : d.Name;
        }

        /// <summary>
        /// Harmony prefix on the admin kill log. It appends the pending tag to the killer's name
        /// and clears it, so each tag lands on one row.
        /// </summary>
        private static void KillLogPrefix(ref string killerName)
        {
            if (killLogTag != null)
            {
                killerName = killerName + killLogTag;
                killLogTag = null;
            }
        }

        /// <summary>
        /// Hooks chat entries, the score log and the admin kill log. Each hook is tried on its own,
        /// so one method that cannot be found only turns off its own feature.
        /// </summary>
        private void Patch()
        {
            var harmony = new Harmony(Guid);
            TryPatch(harmony, typeof(ClientChatHandler), "AddChatEntry",
                new[] { typeof(int), typeof(string), typeof(TextChatEntryType), typeof(TextChatChannel), typeof(string) }, "ChatPrefix");
            TryPatch(harmony, typeof(ScoreLogUI), "DisplayScore", null, "ScorePrefix");
            TryPatch(harmony, typeof(UIAdminPlayerKillLogPanel), "AddKillLog", null, "KillLogPrefix");
        }

        /// <summary>
        /// Finds the method by name, using the exact parameter list when one is given, and patches
        /// in the static prefix method of that name from this class. A failure is logged, not
        /// thrown.
        /// </summary>
        private void TryPatch(Harmony h, Type t, string method, Type[] args, string prefix)
        {
            try
            {
                MethodInfo m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                h.Patch(m, new HarmonyMethod(typeof(EasierAdminPlugin), prefix));
            }
            catch (Exception e) { Logger.LogWarning("Could not hook " + t.Name + "." + method + " (that feature is off): " + e.Message); }
        }

        private List<PlayerSnapshot> cache = new List<PlayerSnapshot>();
        /// <summary>
        /// Ids alive at the last poll. A player alive now who was not alive then has just spawned.
        /// </summary>
        private readonly HashSet<int> wasAlive = new HashSet<int>();
        /// <summary>
        /// Respawn gives waiting for a game time, each due one second after the spawn was noticed.
        /// </summary>
        private readonly List<KeyValuePair<float, int>> pendingGive = new List<KeyValuePair<float, int>>();

        /// <summary>
        /// Per-frame driver. The whole body sits in one try, so an exception skips the rest of that
        /// frame's work and is logged.
        /// </summary>
        private void Update()
        {
            try
            {
                // Drained before the login check, so replies that arrive after logging out are
                // still handled.
                DrainMain();
                if (!Admin) return;
                TickOpenRow();
                // While a hotkey is listening, no hotkey fires. Otherwise the first pressed
                // shortcut runs, except while typing in a field.
                if (listening != null) Listen();
                else if (fHotkeys.Value && !Typing())
                    foreach (var h in hotkeys)
                        if (h.Key.Value.MainKey != KeyCode.None && h.Key.Value.IsDown()) { h.Run(); break; }
                var now = Time.time;
                // Sends debounced fun settings whose due time has come. The keys are copied to a
                // list so entries can be removed inside the loop.
                if (pendingSet.Count > 0)
                    foreach (var k in pendingSet.Keys.ToList())
                        if (Time.unscaledTime >= pendingSet[k].Key) { Rc(pendingSet[k].Value); pendingSet.Remove(k); }
                // Walks backwards so RemoveAt does not skip the next entry. A due command is split
                // on ';' and sent as one batch.
                for (var i = scheduled.Count - 1; i >= 0; i--)
                    if (now >= scheduled[i].Key) { Rc(Split(scheduled[i].Value, ';')); scheduled.RemoveAt(i); }
                // Every 0.5 s of game time, compares living targets (bots only with Include bots)
                // against the last poll. With keep giving on, each newly alive id is queued for a
                // give one second later.
                if (now >= nextPoll)
                {
                    nextPoll = now + 0.5f;
                    var alive = new HashSet<int>();
                    foreach (var p in Players()) if (p.Alive && (includeBots.Value || !p.Bot)) alive.Add(p.Id);
                    if (keepGiving.Value)
                        foreach (var id in alive)
                            if (!wasAlive.Contains(id))
                                pendingGive.Add(new KeyValuePair<float, int>(now + 1f, id));
                    // wasAlive is refreshed whether or not keep giving is on, so turning it on
                    // does not treat players already alive as respawns. Right after load the set
                    // is empty, so with keep giving on the first poll queues every living target.
                    wasAlive.Clear();
                    foreach (var id in alive) wasAlive.Add(id);
                }
                for (var i = pendingGive.Count - 1; i >= 0; i--)
                    if (now >= pendingGive[i].Key) { Give(new[] { pendingGive[i].Value }, RespawnWeapon()); pendingGive.RemoveAt(i); }
            }
            catch (Exception e) { Logger.LogWarning("update: " + e.Message); }
        }

        /// <summary>
        /// Immediate-mode drawing for each GUI event. Without rc login it only shows the
        /// not-logged-in notice, for four seconds after a refused send. With login it draws alerts
        /// and offers, the record window and, when enabled, the team count box, each in its own try
        /// so one failure does not hide the others.
        /// </summary>
        private void OnGUI()
        {
            if (!Admin)
            {
                if (Time.unscaledTime < notLoggedUntil)
                {
                    var warnStyle = new GUIStyle(GUI.skin.box) { richText = true, fontSize = 14, wordWrap = true, padding = new RectOffset(10, 10, 8, 8) };
                    GUI.Box(new Rect(Screen.width - 474f, 70f, 460f, 40f), "<b>Easier Admin:</b> log in with <b>rc login</b> first. Nothing was sent.", warnStyle);
                }
                return;
            }
            try { DrawAlerts(); } catch { }
            try { DrawRecord(); } catch { }
            if (!teamCount.Value) return;
            try
            {
                // Living players are re-read at most every 0.5 s, since OnGUI can run several
                // times per frame.
                if (Time.unscaledTime >= cacheAt)
                {
                    cache = Players().Where(p => p.Alive).ToList();
                    cacheAt = Time.unscaledTime + 0.5f;
                }
                var lines = SideBalance(cache);
                var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, wordWrap = true };
                var text = "Team count and side balance\n" + string.Join("\n", lines.ToArray());
                float w = 400f;
                float h = style.CalcHeight(new GUIContent(text), w);
                // Placed below the record window while it is open, because that window spans y 120
                // to 540.
                GUI.Box(new Rect(10f, recOpen ? 550f : 120f, w, h), text, style);
            }
            catch { }
        }

        /// <summary>
        /// Draws the offer box and its buttons, then callout cards, then alert lines, stacking
        /// downward from y 70 at the right edge. Expired alerts are removed first.
        /// </summary>
        private void DrawAlerts()
        {
            var now = Time.unscaledTime;
            alerts.RemoveAll(a => a.Until < now);
            float w = 460f, x = Screen.width - w - 14f, y = 70f;
            var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            // Active warn / slay / kick offer.
            if (offerId >= 0 && now < offerUntil)
            {
                GUI.Box(new Rect(x, y, w, 64f), offerText, style);
                float bx = x + 8f;
                // With the Warn button there are four buttons of 104 px, otherwise three of 136
                // px, so the row fills about the same width.
                float bw = offerWarn ? 104f : 136f;
                if (offerWarn && GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Warn"))
                {
                    var id = offerId; offerId = -1;
                    // Warn reads warnReason, so it is set to 'Teamkilling' for this one call and
                    // restored in finally. offerId is cleared first because Warn may open a new
                    // offer that must not be wiped.
                    var keep = warnReason.Value; try { warnReason.Value = "Teamkilling"; Warn(id); } finally { warnReason.Value = keep; }
                }
                if (offerWarn) bx += bw + 6f;
                if (GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Slay"))
                {
                    Rc("serverAdmin slay " + offerId + " " + Safe(offerReason));
                    Record("slay", offerName, TagOf(offerId), offerReason);
                    Tell("Slew " + offerName + ".");
                    offerId = -1;
                }
                bx += bw + 6f;
                // The first Kick click arms a five-second confirmation and keeps the offer up for
                // at least six more seconds. The relabelled button then kicks, records, shares and
                // clears the offer.
                var armed = kickArmId == offerId && now < kickArmUntil;
                if (GUI.Button(new Rect(bx, y + 32f, bw, 24f), armed ? "Sure? Kick" : "Kick"))
                {
                    if (!armed) { kickArmId = offerId; kickArmUntil = now + 5f; offerUntil = Mathf.Max(offerUntil, now + 6f); }
                    else { kickArmId = -1; Rc("serverAdmin kick " + offerId + " " + Safe(offerReason)); Record("kick", offerName, TagOf(offerId), offerReason); AdminChat("[EA] KICKED " + offerName + ": " + offerReason); Tell("Kicked " + offerName + "."); offerId = -1; }
                }
                bx += bw + 6f;
                if (GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Dismiss")) offerId = -1;
                y += 72f;
            }
            else if (offerId >= 0) offerId = -1;
            // Callout cards.
            DrawCards(ref y, x, w);
            if (alerts.Count == 0) return;
            var text = string.Join("\n", alerts.Select(a => a.Text).ToArray());
            float h = style.CalcHeight(new GUIContent(text), w);
            GUI.Box(new Rect(x, y, w, h), text, style);
        }

        // ---------- player records (shared between admins) ----------
        // Warnings, slays, kicks, teamkills and notes go to the records server, signed with
        // this install's id, so other admins can look a player up.
        private const string RecordsKey = "YOUR_RECORDS_KEY";

        /// <summary>
        /// Actions queued from pool threads by OnMain and run by DrainMain on Unity's main thread.
        /// The queue itself is the lock object.
        /// </summary>
        private static readonly Queue<Action> mainQ = new Queue<Action>();
        /// <summary>
        /// True while the record window is drawn. OnGUI also moves the team count box below the
        /// window while this is set.
        /// </summary>
        private static bool recOpen;
        private static string recTitle = "", recSummary = "";
        private static List<string[]> recRows = new List<string[]>();
        private static Vector2 recScroll;
        /// <summary>
        /// Latest death per victim name, read by CheckCallout to link a callout to the kill behind
        /// it.
        /// </summary>
        private static readonly Dictionary<string, Death> lastDeath = new Dictionary<string, Death>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Card> cards = new List<Card>();

        private ConfigEntry<bool> fRecords, fCallouts, fFol, folAlert;
        private ConfigEntry<string> recordsUrl, deviceId, noteText, calloutWords;
        private ConfigEntry<NoteKind> noteKind;
        private ConfigEntry<float> folRadius;
        private ConfigEntry<int> folMin;

        private const int PresetSlots = 5;
        private ConfigEntry<string>[] presetName, presetData;
        /// <summary>
        /// Binds the records, callout, FOL and preset entries. Preset 1 is named by default, while
        /// every preset's data starts empty until it is saved.
        /// </summary>
        private void BindRecords()
        {
            fRecords = Config.Bind("Records", "On", true, "Share player records with other admins using Easier Admin (only while you are logged in with rc login).");
            recordsUrl = Config.Bind("Records", "Server", "https://records.example", "Where shared player records are kept.");
            deviceId = Config.Bind("Records", "DeviceId", "", "This install's id, made on first run. Your entries are signed with it.");
            // Made once and kept in config so this install signs records with the same id across
            // restarts: the first 20 hex digits of a new GUID.
            if (string.IsNullOrEmpty(deviceId.Value)) deviceId.Value = System.Guid.NewGuid().ToString("N").Substring(0, 20);
            noteKind = Config.Bind("Records", "NoteType", NoteKind.Rule_break, "Type of the next note you add from a player row.");
            noteText = Config.Bind("Records", "NoteText", "", "Text of the next note you add from a player row (keep it about what they did).");
            fCallouts = Config.Bind("Callouts", "On", true, "Show a card when a player calls out FIC, FOL, TK or rambo in chat (fic res, tk res, fol...).");
            calloutWords = Config.Bind("Callouts", "Words", "fic, fol, tk, teamkill, teamkilled, rambo, ff", "Words that count as a callout, comma separated.");
            fFol = Config.Bind("FOL", "On", true, "Tag kill log rows where the shooter had too few teammates beside them (firing out of line).");
            folAlert = Config.Bind("FOL", "Alert", false, "Also show an on-screen alert for each possible FOL.");
            folRadius = Config.Bind("FOL", "LineRadius", 2.5f, new ConfigDescription("Teammates this close (metres) to the shooter count as being in line with them.", new AcceptableValueRange<float>(1f, 6f)));
            folMin = Config.Bind("FOL", "MinInLine", 2, new ConfigDescription("Fewer teammates than this beside the shooter = possible FOL.", new AcceptableValueRange<int>(1, 6)));
            presetName = new ConfigEntry<string>[PresetSlots];
            presetData = new ConfigEntry<string>[PresetSlots];
            for (int i = 0; i < PresetSlots; i++)
            {
                presetName[i] = Config.Bind("Presets", "Name" + (i + 1), i == 0 ? "Pistols only" : "", "Name of preset " + (i + 1) + ".");
                presetData[i] = Config.Bind("Presets", "Data" + (i + 1), "", "Saved settings of preset " + (i + 1) + " (filled in by Easier Admin).");
            }
            // Adds TLS 1.2 to the protocols the .NET Framework web stack may use for HTTPS. Any
            // failure is ignored.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>
        /// Adds preset buttons to Fun Settings, the records and note controls to Players, and the
        /// callout and FOL settings to Admin, then registers the Show record and Add note row
        /// actions.
        /// </summary>
        private void BuildRecordsMenu(Page fun, Page admin, Page players)
        {
            // Fun Settings: saved presets.
            fun.Section(Guid, "Presets", s =>
            {
                for (int i = 0; i < PresetSlots; i++)
                {
                    var k = i;
                    s.Button("Apply preset " + (k + 1), () => ApplyPreset(k), "hui-p-tab-players", "Applies the saved fun settings and loadouts of this preset (and sends them to the server).");
                    s.Button("Save current as preset " + (k + 1), () => SavePreset(k), null, "Saves every switch, slider and loadout as shown now into this preset.");
                    s.TextField("Preset " + (k + 1) + " name", presetName[k]);
                }
            });

            // Players: record viewer and notes.
            players.Section(Guid, "Player records (shared with other admins)", s =>
            {
                s.Toggle("Share and read records", fRecords, "hui-p-tab-admin");
                s.Dropdown("Next note type", noteKind, k => k.ToString().Replace("_", " "));
                s.TextField("Next note text", noteText);
                s.Button("Close the record window", () => recOpen = false);
            });

            admin.Section(Guid, "Callouts and FOL", s =>
            {
                s.Toggle("Callout cards (fic res, tk res, fol...)", fCallouts, "hui-p-tab-admin");
                s.TextField("Callout words", calloutWords);
                s.Toggle("Tag possible FOL kills", fFol, "hui-p-slay");
                s.Toggle("FOL alert", folAlert);
                s.Slider("FOL line radius (m)", folRadius, 1f, 6f, 0.5f, "0.0");
                s.Slider("FOL: fewest teammates in line", folMin, 1, 6);
                s.Button("Clear callout cards", () => cards.Clear());
            });

            PlayerRow.AddAction(Guid, "Show record", StockRowButton.Hearing, ShowRecord, () => fRecords.Value);
            PlayerRow.AddAction(Guid, "Add note", StockRowButton.Hearing, AddNote, () => fRecords.Value);
        }

        // ---------- background records calls, results on the main thread ----------
        private static void OnMain(Action a)
        {
            // Callable from any thread. The lock keeps the queue consistent with DrainMain.
            lock (mainQ) mainQ.Enqueue(a);
        }

        /// <summary>
        /// Runs the queued actions one at a time, holding the lock only while dequeuing so pool
        /// threads can keep adding to the queue. Each action's exception is logged and the loop
        /// goes on.
        /// </summary>
        private static void DrainMain()
        {
            for (; ; )
            {
                Action a;
                lock (mainQ) { if (mainQ.Count == 0) break; a = mainQ.Dequeue(); }
                try { a(); }
                catch (Exception e) { Instance.Logger.LogWarning("records: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs one records request on a thread pool thread: a POST of the form when one is given,
        /// else a GET. Nothing is sent with records off or without rc login, and then done never
        /// runs. On any failure the body stays null, and done still runs with null on the main
        /// thread.
        /// </summary>
        private static void Http(string pathAndQuery, System.Collections.Specialized.NameValueCollection form, Action<string> done)
        {
            if (Instance == null || !Instance.fRecords.Value || !Admin) return;
            var url = (Instance.recordsUrl.Value ?? "").TrimEnd('/') + pathAndQuery;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string body = null;
                try
                {
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.Headers["X-EA-Key"] = RecordsKey;
                        wc.Headers["User-Agent"] = "EasierAdmin/1.4.0 (Holdfast mod by prilaria)";
                        wc.Encoding = System.Text.Encoding.UTF8;
                        // UploadValues posts the form url-encoded and returns bytes, which are
                        // decoded as UTF-8 like the GET body.
                        body = form != null ? System.Text.Encoding.UTF8.GetString(wc.UploadValues(url, "POST", form)) : wc.DownloadString(url);
                    }
                }
                catch (Exception e) { var msg = e.Message; OnMain(() => Instance.Logger.LogWarning("records server: " + msg)); }
                if (done != null) { var b = body; OnMain(() => done(b)); }
            });
        }

        /// <summary>
        /// Percent-encodes a value for a query string. Null becomes empty.
        /// </summary>
        private static string UrlEncode(string s)
        {
            return Uri.EscapeDataString(s ?? "");
        }

        private static string ServerName()
        {
            try { return ClientHoldfastGameStateManager.Instance?.CurrentLobbyServerName ?? ""; }
            catch { return ""; }
        }

        private static string LocalName()
        {
            var cm = ClientComponentReferenceManager.ClientInstance;
            return cm != null && cm.clientRoundPlayerManager != null && cm.clientRoundPlayerManager.LocalPlayer != null
                ? PName(cm.clientRoundPlayerManager.LocalPlayer) : "";
        }

        /// <summary>
        /// Regiment tag for an id, or empty when the id is not found, since the default
        /// PlayerSnapshot has a null Tag.
        /// </summary>
        private static string TagOf(int id)
        {
            return Players().FirstOrDefault(x => x.Id == id).Tag ?? "";
        }

        private static string TagOfName(string name)
        {
            return Players().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Tag ?? "";
        }

        // Log one entry. Quiet if anything's off: records never stop anyone playing.
        private static void Record(string kind, string name, string tag, string text, string noteType = null, string refKey = null)
        {
            // Posts one entry with the local device id, local name and server name, and drops
            // entries without a name. Send errors only go to the log, and the request runs in the
            // background. A 'private' reply tells the admin the note was kept to themselves.
            if (string.IsNullOrEmpty(name)) return;
            var f = new System.Collections.Specialized.NameValueCollection
            {
                {"kind", kind}, {"name", name}, {"tag", tag ?? ""}, {"text", text ?? ""},
                {"by_id", Instance.deviceId.Value}, {"by_name", LocalName()}, {"server", ServerName()}
            };
            if (noteType != null) f["note_type"] = noteType;
            if (refKey != null) f["ref"] = refKey;
            Http("/api/ea/log", f, r => { if (r == "private") Tell("Note kept private: it looked like an insult, so only you can see it. Keep shared notes about what they did."); });
        }

        // Groups what several admins see about one event, without saying who.
        private static string EventRef(string victim)
        {
            // Key shared by entries about the same victim on the same server in the same minute.
            // Dividing UTC ticks by the ticks per minute counts whole minutes. Two reports two
            // seconds apart across a minute boundary still get different keys.
            return victim + "|" + ServerName() + "|" + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute);
        }

        /// <summary>
        /// Logs the typed note with the chosen note type, then empties the text field so the next
        /// note starts blank.
        /// </summary>
        private void AddNote(int id)
        {
            var t = (noteText.Value ?? "").Trim();
            if (t.Length == 0) { Tell("Type the note first: P menu > Easier Admin > Players > Next note text."); return; }
            var name = NameOf(id);
            Record("note", name, TagOf(id), t, noteKind.Value.ToString().Replace("_", " "));
            noteText.Value = "";
            Tell("Note added to " + name + "'s record.");
        }

        private void ShowRecord(int id)
        {
            OpenRecord(NameOf(id));
        }

        /// <summary>
        /// Opens the record window at once with 'Loading...' and fills it when the reply arrives.
        /// The reply is read line by line: the COUNTS and SOURCES lines build the summary, and each
        /// line starting with a digit is a tab-separated entry row.
        /// </summary>
        private static void OpenRecord(string name)
        {
            recOpen = true;
            recTitle = name;
            recRows = new List<string[]>();
            recSummary = "Loading...";
            Http("/api/ea/record?name=" + UrlEncode(name) + "&me=" + UrlEncode(Instance.deviceId.Value), null, r =>
            {
                if (r == null) { recSummary = "Couldn't reach the records server."; return; }
                var lines = r.Split('\n');
                var counts = lines.FirstOrDefault(l => l.StartsWith("COUNTS"));
                var sources = lines.FirstOrDefault(l => l.StartsWith("SOURCES"));
                recSummary = Summary(counts, sources);
                recRows = lines.Where(l => l.Length > 0 && char.IsDigit(l[0])).Select(l => l.Split('\t')).ToList();
            });
        }

        /// <summary>
        /// Merges the tab-separated key=value pairs of both lines, and a missing key reads as '0'.
        /// The seven counts joined give '0000000' when all of them are zero or missing, which shows
        /// 'Nothing on record.'.
        /// </summary>
        private static string Summary(string counts, string sources)
        {
            var c = new Dictionary<string, string>();
            foreach (var p in (counts + "\t" + sources).Split('\t'))
            {
                var i = p.IndexOf('=');
                if (i > 0) c[p.Substring(0, i)] = p.Substring(i + 1);
            }
            Func<string, string> g = k => c.ContainsKey(k) ? c[k] : "0";
            if (g("tk") + g("fic") + g("fol") + g("warn") + g("slay") + g("kick") + g("note") == "0000000")
                return "Nothing on record.";
            return g("tk") + " TK · " + g("fic") + " FIC? · " + g("fol") + " FOL? · " + g("warn") + " warns · " + g("slay") + " slays · " + g("kick") + " kicks · " + g("note") + " notes   (from " + g("admins") + " admin" + (g("admins") == "1" ? "" : "s") + " on " + g("servers") + " server" + (g("servers") == "1" ? "" : "s") + ")";
        }

        /// <summary>
        /// Short form of a counts line for callout cards, listing only non-zero counts, such as '2
        /// TK, 1 warns (from 3 admins)', or 'nothing'.
        /// </summary>
        private static string Compact(string line)
        {
            var c = new Dictionary<string, int>();
            foreach (var p in (line ?? "").Split('\t'))
            {
                var i = p.IndexOf('=');
                int n;
                if (i > 0 && int.TryParse(p.Substring(i + 1), out n)) c[p.Substring(0, i)] = n;
            }
            Func<string, int> g = k => c.ContainsKey(k) ? c[k] : 0;
            var parts = new List<string>();
            if (g("tk") > 0) parts.Add(g("tk") + " TK");
            if (g("fic") > 0) parts.Add(g("fic") + " FIC?");
            if (g("fol") > 0) parts.Add(g("fol") + " FOL?");
            if (g("warn") > 0) parts.Add(g("warn") + " warns");
            if (g("slay") > 0) parts.Add(g("slay") + " slays");
            if (g("kick") > 0) parts.Add(g("kick") + " kicks");
            if (g("note") > 0) parts.Add(g("note") + " notes");
            return parts.Count == 0 ? "nothing" : string.Join(", ", parts.ToArray()) + " (from " + g("admins") + " admin" + (g("admins") == 1 ? "" : "s") + ")";
        }

        /// <summary>
        /// Draws the record window from recRows, reading each row by position. Field 0 is the entry
        /// id used by Flag and field 2 the kind in capitals. Fields 1, 3 and 4 are display text, 5
        /// and 6 the author and server, 7 'private' marks a private note, and 8 the number of
        /// admins who saw the entry, shown when it is not 1. Short rows skip the fields they lack.
        /// </summary>
        private static void DrawRecord()
        {
            if (!recOpen) return;
            var box = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, wordWrap = true, padding = new RectOffset(10, 10, 8, 8) };
            var row = new GUIStyle(GUI.skin.label) { richText = true, fontSize = 13, wordWrap = true };
            var r = new Rect(14f, 120f, 560f, 420f);
            GUI.Box(r, "<b>Record: " + Clean(recTitle) + "</b>\n" + recSummary, box);
            if (GUI.Button(new Rect(r.xMax - 70f, r.y + 6f, 60f, 22f), "Close")) { recOpen = false; return; }
            var view = new Rect(r.x + 8f, r.y + 56f, r.width - 16f, r.height - 64f);
            // Scroll content is 44 px per row but never shorter than the view, so a short list
            // does not scroll.
            float rowH = 44f, ch = Mathf.Max(view.height, recRows.Count * rowH);
            recScroll = GUI.BeginScrollView(view, recScroll, new Rect(0f, 0f, view.width - 20f, ch));
            try
            {
                float yy = 0f;
                foreach (var f in recRows.ToList())
                {
                    var scope = f.Length > 2 ? f[2].ToUpperInvariant() : "";
                    var line = (f.Length > 1 ? f[1] : "") + "  <b>" + scope + (f.Length > 3 && f[3].Length > 0 ? " (" + f[3] + ")" : "") + "</b>" +
                        (f.Length > 8 && f[8] != "1" ? "  seen by " + f[8] + " admins" : "") +
                        (f.Length > 5 && f[5].Length > 0 ? "  by " + Clean(f[5]) : "") +
                        (f.Length > 6 && f[6].Length > 0 ? " on " + Clean(f[6]) : "") +
                        (f.Length > 7 && f[7] == "private" ? "  <color=#aaaaaa>(private, only you)</color>" : "");
                    GUI.Label(new Rect(0f, yy, view.width - 90f, 20f), line, row);
                    if (f.Length > 4 && f[4].Length > 0) GUI.Label(new Rect(12f, yy + 18f, view.width - 110f, 22f), Clean(f[4]), row);
                    var id = f[0];
                    // Flag posts the row id with this install's id, and the reply text chooses the
                    // message shown.
                    if (GUI.Button(new Rect(view.width - 84f, yy + 2f, 60f, 20f), "Flag"))
                        Http("/api/ea/flag", new System.Collections.Specialized.NameValueCollection { { "id", id }, { "by_id", Instance.deviceId.Value } }, res => Tell(res == "ok" ? "Flagged. Entries flagged by 3 admins are hidden." : "Couldn't flag it right now."));
                    yy += rowH;
                }
            }
            finally { GUI.EndScrollView(); }
        }

        // ---------- FIC / FOL ----------
        // FIC = "firing in charge": someone shoots into a melee their own side is in.
        // FOL = "firing out of line": shooting with too few teammates beside them.
        // Both are guesses from positions at the moment of the kill.

        // Last death per victim, to tag callout cards ("tk res <name>").
        private class Death { public int VictimId, KillerId; public string Victim, Killer, KillerTag, How; public float Dist, At; public string Tags = ""; }

        // A moment when someone pointed at a kill and asked for a decision.
        private class Card
        {
            /// <summary>
            /// Speaker and Said are the chatting player and up to 70 characters of what they said.
            /// Kind is the matched callout word in capitals.
            /// </summary>
            public string Speaker, Said, Kind;
            public Death Death;             // the speaker's own recent death, if it fits
            public string Target;           // the player the card points at
            public int TargetId = -1;
            public string Rec = "";         // their record counts
            /// <summary>
            /// Unscaled time at which the card expires. Buttons set it to 0 so the next draw
            /// removes the card.
            /// </summary>
            public float Until;
        }

        /// <summary>
        /// Builds the Death for this kill and stores it by victim name, replacing that victim's
        /// earlier death. Dist starts as the kill's reported distance, and ScorePrefix may
        /// overwrite it for shots.
        /// </summary>
        private static Death RememberDeath(ClientRoundPlayer killer, ClientRoundPlayer victim, PlayerKilledPlayerScorableAction kill)
        {
            var info = killer.PlayerRoundInformation;
            var d = new Death
            {
                VictimId = victim.NetworkPlayerID,
                KillerId = killer.NetworkPlayerID,
                Victim = PName(victim),
                Killer = PName(killer),
                KillerTag = info != null && info.InitialDetails != null ? (info.InitialDetails.RegimentTag ?? "") : "",
                How = kill.KilledMethod == KilledMethod.Shot ? "shot" : kill.KilledMethod == KilledMethod.Melee ? "melee" : kill.KilledMethod.ToString(),
                Dist = kill.Distance,
                At = Time.unscaledTime
            };
            lastDeath[d.Victim] = d;
            // Once more than 300 victims are held, deaths older than five minutes are dropped.
            // Newer ones stay even if the count is still above 300.
            if (lastDeath.Count > 300)
                foreach (var key in lastDeath.Where(x => Time.unscaledTime - x.Value.At > 300f).Select(x => x.Key).ToList())
                    lastDeath.Remove(key);
            return d;
        }

        /// <summary>
        /// Counts the shooter's living teammates within folRadius, not counting the shooter. Fewer
        /// than folMin tags the kill-log row and the death FOL?, raises an alert when that is on,
        /// and logs the kill. With a 2.5 m radius and a minimum of 2, a shooter with one teammate
        /// close by is flagged and one with two is not.
        /// </summary>
        private static void CheckFol(ClientRoundPlayer killer, ClientRoundPlayer victim, List<RoundPlayer> sameSide, Death death)
        {
            var kp = killer.PlayerTransform.position;
            float radius = Instance.folRadius.Value;
            int near = sameSide.Count(p => p != killer && Vector3.Distance(p.PlayerTransform.position, kp) <= radius);
            if (near >= Instance.folMin.Value) return;
            var killerName = PName(killer);
            killLogTag += " <color=#e0b13d><b>[FOL?]</b></color>";
            death.Tags += " FOL?";
            if (Instance.folAlert.Value) AddAlert("<color=#e0b13d><b>FOL?</b></color> " + killerName + " shot " + PName(victim) + " with " + near + " teammate" + (near == 1 ? "" : "s") + " beside them");
            Record("fol", killerName, death.KillerTag, "shot " + death.Victim + " with " + near + " teammate(s) in line", null, EventRef(death.Victim));
        }

        // Look for callout words in chat, then who they're pointing at.
        private static void CheckCallout(int playerID, string plain)
        {
            // Looks for a callout word, then builds a card aimed at a player: the speaker's killer
            // if the speaker died in the last two minutes, or a player named in the message. With
            // no target there is no card.
            if (!Instance.fCallouts.Value) return;
            // Spaces on both ends let the \W on each side of the pattern match at the start or end
            // of the message.
            string lower = " " + plain.ToLowerInvariant() + " ";
            string kind = null;
            foreach (var w in Split(Instance.calloutWords.Value, ','))
                if (System.Text.RegularExpressions.Regex.IsMatch(lower, @"\W" + System.Text.RegularExpressions.Regex.Escape(w.ToLowerInvariant()) + @"\W")) { kind = w.ToUpperInvariant(); break; }
            if (kind == null) return;
            var speaker = NameOf(playerID);
            var card = new Card { Speaker = speaker, Said = plain.Length > 70 ? plain.Substring(0, 70) + "..." : plain, Kind = kind, Until = Time.unscaledTime + 45f };
            Death d;
            if (lastDeath.TryGetValue(speaker, out d) && Time.unscaledTime - d.At < 120f) { card.Death = d; card.Target = d.Killer; card.TargetId = d.KillerId; }
            var named = NamedPlayer(lower, speaker);
            // A named player other than the recent killer becomes the target, and the death is
            // dropped when its killer is not that player.
            if (named != null && (card.Death == null || !string.Equals(named.Value.Name, card.Death.Killer, StringComparison.OrdinalIgnoreCase)))
            {
                card.Target = named.Value.Name;
                card.TargetId = named.Value.Id;
                if (card.Death != null && card.Death.KillerId != named.Value.Id) card.Death = null;
            }
            if (card.Target == null) return;
            // One card per speaker, newest first, three at most, each lasting 45 seconds.
            cards.RemoveAll(c => c.Speaker == card.Speaker);
            cards.Insert(0, card);
            if (cards.Count > 3) cards.RemoveAt(cards.Count - 1);
            // Fetches the target's record counts in the background. The card fills in when the
            // reply runs on the main thread, and a failed call leaves it blank.
            Http("/api/ea/counts?n=" + UrlEncode(card.Target), null, r => { if (r != null) card.Rec = Compact(r.Split('\n')[0]); });
        }

        // The first other player whose name (or tag-stripped name) appears in the words.
        private static PlayerSnapshot? NamedPlayer(string lower, string speaker)
        {
            // Splits the message into words of three or more characters, keeping square brackets.
            // A player matches when a word equals the lower-case name or the name without a
            // leading [TAG], or when a word of four or more characters starts the bare name or
            // appears inside the full name. For '[TAG] Grenadier', 'grenadier' and 'gren' match
            // but 'gre' does not. The speaker is skipped, and the first match in player order
            // wins.
            var words = System.Text.RegularExpressions.Regex.Split(lower, @"[^\w\[\]]+").Where(w => w.Length >= 3).ToList();
            foreach (var p in Players())
            {
                if (string.Equals(p.Name, speaker, StringComparison.OrdinalIgnoreCase)) continue;
                var n = (p.Name ?? "").ToLowerInvariant();
                var bare = System.Text.RegularExpressions.Regex.Replace(n, @"^\[[^\]]*\]\s*", "");
                if (words.Any(w => n == w || bare == w || (w.Length >= 4 && (bare.StartsWith(w) || n.Contains(w))))) return p;
            }
            return null;
        }

        /// <summary>
        /// Draws each callout card with its buttons and moves y down past it. Revive appears only
        /// on a card tied to a death, and Warn and Slay only with a known target id. Each button
        /// that acts sets Until to 0, so the next draw removes the card.
        /// </summary>
        private void DrawCards(ref float y, float x, float w)
        {
            float now = Time.unscaledTime;
            cards.RemoveAll(c => c.Until < now);
            var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            foreach (var c in cards.ToList())
            {
                string body = "<color=#" + AlertHex(0f) + "><b>" + c.Kind + "</b></color> " + Clean(c.Speaker) + ": \"" + Clean(c.Said) + "\"\n" +
                    (c.Death != null ? "killed by <b>" + Clean(c.Death.Killer) + "</b> (" + c.Death.How + (c.Death.Dist > 0 ? ", " + c.Death.Dist.ToString("0") + " m" : "") + ")" + (c.Death.Tags.Length > 0 ? " <color=#ff6a5a><b>[" + c.Death.Tags.Trim() + "]</b></color>" : "") : "names <b>" + Clean(c.Target) + "</b>") +
                    (c.Rec.Length > 0 ? "\n<color=#cccccc>On record: " + c.Rec + "</color>" : "");
                // The extra 30 px leaves room for the button row at the bottom of the card.
                float h = style.CalcHeight(new GUIContent(body), w) + 30f;
                GUI.Box(new Rect(x, y, w, h), body, style);
                float bx = x + 8f, by = y + h - 28f, bw = 72f;
                if (c.Death != null && GUI.Button(new Rect(bx, by, bw, 22f), "Revive"))
                {
                    Rc("serverAdmin revive " + c.Death.VictimId + " " + Safe(c.Kind + " res"));
                    Record("revive", c.Death.Killer, c.Death.KillerTag, c.Death.Victim + " revived (" + c.Kind + " res)", null, EventRef(c.Death.Victim) + "|rev");
                    Tell("Revived " + c.Death.Victim + ".");
                    c.Until = 0f;
                }
                if (c.Death != null) bx += bw + 4f;
                if (c.TargetId >= 0 && fWarn.Value && GUI.Button(new Rect(bx, by, bw, 22f), "Warn"))
                {
                    // The card's callout word becomes the warning reason for this one Warn, and
                    // the saved reason is restored afterward.
                    var keep = warnReason.Value; try { warnReason.Value = c.Kind; Warn(c.TargetId); } finally { warnReason.Value = keep; }
                    c.Until = 0f;
                }
                bx += bw + 4f;
                if (c.TargetId >= 0 && GUI.Button(new Rect(bx, by, bw, 22f), "Slay"))
                {
                    Rc("serverAdmin slay " + c.TargetId + " " + Safe(c.Kind));
                    Record("slay", c.Target, TagOfName(c.Target), c.Kind);
                    Tell("Slew " + c.Target + ".");
                    c.Until = 0f;
                }
                bx += bw + 4f;
                if (GUI.Button(new Rect(bx, by, bw, 22f), "Record")) OpenRecord(c.Target);
                bx += bw + 4f;
                if (GUI.Button(new Rect(bx, by, bw, 22f), "Dismiss")) c.Until = 0f;
                y += h + 6f;
            }
        }

        /// <summary>
        /// The 24 settings a preset holds, keyed by config key: nine sliders, eleven switches, the
        /// three loadouts and the chosen weapon kind.
        /// </summary>
        private IEnumerable<KeyValuePair<string, ConfigEntryBase>> PresetEntries()
        {
            foreach (var c in new ConfigEntryBase[] { runSpeed, jumpForce, explosionSize, explosionKnock, ragdoll, dmgScale, walkSpeed, horseJump, cannonLoad,
                explosive, infiniteAmmo, godMode, fallDamage, allowFiring, allowArty, allowBlock, bulletDrop, infRange, horseAll, firstPerson, loadouts[0], loadouts[1], loadouts[2], pick })
                yield return new KeyValuePair<string, ConfigEntryBase>(c.Definition.Key, c);
        }

        // One preset = what every fun-settings switch and slider shows right now, plus loadouts.
        private void SavePreset(int k)
        {
            // Saves the preset as 'key=value|key=value', with any '|' inside a value turned into
            // '/' so the string splits cleanly. A blank preset name becomes 'Preset k'.
            presetData[k].Value = string.Join("|", PresetEntries().Select(p => p.Key + "=" + (p.Value.GetSerializedValue() ?? "").Replace("|", "/")).ToArray());
            if (string.IsNullOrEmpty((presetName[k].Value ?? "").Trim())) presetName[k].Value = "Preset " + (k + 1);
            Tell("Saved preset " + (k + 1) + " (" + presetName[k].Value + ").");
        }

        private void ApplyPreset(int k)
        {
            var data = presetData[k].Value ?? "";
            if (data.Length == 0) { Tell("Preset " + (k + 1) + " is empty. Set things up, then press Save current as preset " + (k + 1) + "."); return; }
            // Each part is split at its first '=' only, so values that contain '=' come through
            // whole. Keys missing from the saved data keep their current value.
            var map = data.Split('|').Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
            // suppress stops each setter from sending, and ApplyAllFun afterward sends all twenty
            // fun settings in one batch.
            suppress = true;
            try
            {
                foreach (var p in PresetEntries())
                {
                    string v;
                    if (map.TryGetValue(p.Key, out v)) p.Value.SetSerializedValue(v);
                }
            }
            finally { suppress = false; }
            ApplyAllFun();
            Tell("Applied preset " + (k + 1) + " (" + presetName[k].Value + "). Loadouts are set: use Give loadout to hand them out.");
        }

        /// <summary>
        /// Groups living players by faction, largest side first. For each side it lists the player
        /// count, the classes by count, up to ten regiment tags by count (ignoring case) and how
        /// many have no tag. The difference line appears only with exactly two sides, so 26 against
        /// 22 shows 'Difference: 4' with the larger side named as ahead.
        /// </summary>
        private static List<string> SideBalance(List<PlayerSnapshot> alive)
        {
            var lines = new List<string>();
            var sides = alive.GroupBy(p => p.Faction).OrderByDescending(g => g.Count()).ToList();
            if (sides.Count == 2) lines.Add("<b>Difference: " + (sides[0].Count() - sides[1].Count()) + "</b> (" + sides[0].Key + " ahead)");
            foreach (var side in sides)
            {
                lines.Add("<b>" + side.Key + ": " + side.Count() + "</b>");
                lines.Add("  " + string.Join(", ", side.GroupBy(p => p.Class).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()).ToArray()));
                var tags = side.Where(p => p.Tag.Length > 0).GroupBy(p => p.Tag.Trim(), StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()).ToList();
                var none = side.Count(p => p.Tag.Length == 0);
                if (tags.Count > 0) lines.Add("  Regiments: " + string.Join(", ", tags.Take(10).ToArray()) + (tags.Count > 10 ? ", +" + (tags.Count - 10) + " more" : ""));
                if (none > 0) lines.Add("  No regiment: " + none);
            }
            return lines;
        }
    }
}
