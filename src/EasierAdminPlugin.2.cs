/*
 * Runs inside the game client as a BepInEx plugin. It turns menu clicks, hotkeys and hooked game
 * events into remote-console ("rc") commands for a logged-on admin. Awake binds the config
 * entries, builds the menu pages and player-row actions through RyLib, and installs three Harmony
 * prefixes on the chat, score and kill-log methods. The prefixes and menu callbacks feed shared
 * static state: warning, teamkill and FIC counts, alerts, a pending kill-log tag and one slay/kick
 * offer. Update and OnGUI work through that state each frame, running hotkeys, flushing debounced
 * and scheduled commands, re-giving weapons on respawn and drawing the alert and team-count boxes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HoldfastGame;
using RyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using uLink;
using UnityEngine;

namespace EasierAdmin
{
    /// <summary>
    /// Guid doubles as the Harmony id and as the owner key passed to every RyLib registration below
    /// (header, pages, sections, row actions, kill log), so all of them are grouped under this
    /// plugin.
    /// </summary>
    [BepInPlugin(Guid, "Easier Admin", "1.3.2")]
    [BepInDependency("com.ryannlt.rylib", "1.2.0")]
    public class EasierAdminPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.prilaria.easieradmin";
        /// <summary>
        /// Set in Awake; static helpers such as Tell, Targets, Valid and the Harmony prefixes reach
        /// config values and the logger through it, and the prefixes check it for null before doing
        /// anything.
        /// </summary>
        static EasierAdminPlugin Instance;

        ConfigEntry<WeaponKind> pick;
        ConfigEntry<bool> keepGiving, includeBots;
        /// <summary>
        /// Three entries, each a comma-separated list that goes through Split and then Valid before
        /// anything is given.
        /// </summary>
        ConfigEntry<string>[] loadouts;
        ConfigEntry<float> runSpeed, jumpForce, explosionSize, explosionKnock, ragdoll;
        ConfigEntry<bool> explosive, infiniteAmmo, godMode, fallDamage, allowFiring, allowArty;
        ConfigEntry<string> schedCommand;
        ConfigEntry<int> schedDelay;
        ConfigEntry<string>[] broadcasts, macroText, slayReasons;
        ConfigEntry<string> regTag, regMessage;
        ConfigEntry<bool> teamCount;

        /// <summary>
        /// Binds a menu label to a persisted shortcut and the action Update runs when that shortcut
        /// is pressed; list order is registration order, which is both the menu order and the order
        /// Update tests keys in.
        /// </summary>
        class Hotkey { public string Name; public ConfigEntry<KeyboardShortcut> Key; public Action Run; }
        readonly List<Hotkey> hotkeys = new List<Hotkey>();
        /// <summary>
        /// While non-null, Update sends every frame to Listen instead of running hotkeys;
        /// listenUntil is an unscaled-time deadline 10 seconds after StartListening.
        /// </summary>
        Hotkey listening;
        float listenUntil;

        /// <summary>
        /// The page flags become RyLib visibility predicates and the row flags become enable
        /// predicates; RyLib re-reads them, so toggling one takes effect without rebuilding the
        /// menu.
        /// </summary>
        ConfigEntry<bool> fWeapons, fFun, fAdmin, fPlayers, fHotkeys, fRowGive, fRowLoadout, fRowStrip, fRowSlay, fKillLog, fFeedback;

        void Awake()
        {
            // Must come first: BindConfig ends with LoadWarns and LoadCounts, which read config
            // through the static Instance.
            Instance = this;
            // BindConfig has to run before AddHotkeys and BuildMenu, which capture the entries it
            // creates, and Patch comes last so the prefixes only ever see bound config.
            BindConfig();
            // The page cannot read the server's real settings, so the fun entries are put back to
            // defaults at startup instead of showing whatever the config file held; suppress stops
            // this from sending any command.
            ResetFunDisplay();
            AddHotkeys();
            BuildMenu();
            Patch();
            Logger.LogInfo("Easier Admin 1.3.2 loaded (by prilaria)");
        }

        void BindConfig()
        {
            // Stored as a WeaponKind name; Give and GiveAll pass pick.Value.ToString() through
            // TryKind, so each use resolves to a random variant of this kind.
            pick = Config.Bind("Weapons", "WeaponType", WeaponKind.Musket,
                "The weapon type the Give buttons hand out. Each player gets a random variant of it.");
            keepGiving = Config.Bind("Weapons", "KeepGivingOnRespawn", false,
                "While on, every player who respawns is given the chosen weapon (only while you are in the server).");
            includeBots = Config.Bind("Weapons", "IncludeBots", false, "Also give weapons to bots.");
            loadouts = new ConfigEntry<string>[3];
            string[] ld = { "Musket, Pistol", "Sword", "Fun item" };
            // Keys become Loadout1 to Loadout3; defaults mix kind names and are later resolved by
            // TryKind, with anything unmatched parsed as an exact weapon name.
            for (int i = 0; i < 3; i++) loadouts[i] = Config.Bind("Loadouts", "Loadout" + (i + 1), ld[i],
                "Weapons for loadout " + (i + 1) + ", comma separated. Use a type (Musket, Sword, WW1 rifle...) for a random variant, or an exact weapon name.");

            // Fun binds under FunSettings with a 0 to 10 range and hooks a debounced "set
            // characterRunSpeed ..." for later slider changes; the rc name argument is the server
            // setting each entry controls.
            runSpeed = Fun("RunSpeed", 1f, "characterRunSpeed", "Run speed multiplier (1 = normal).");
            jumpForce = Fun("JumpForce", 1f, "characterJumpForce", "Jump force multiplier (1 = normal).");
            explosionSize = Fun("ExplosionSize", 1f, "explosionScaleMultiplier", "Explosion size multiplier (1 = normal).");
            explosionKnock = Fun("ExplosionKnockback", 1f, "explosionKnockbackForceMultiplier", "Explosion knockback multiplier (1 = normal).");
            ragdoll = Fun("RagdollForce", 1f, "ragdollForceMultiplier", "Ragdoll force multiplier (1 = normal).");
            // FunB entries send their "set ... true/false" straight away on change, without the
            // delay the float sliders get.
            explosive = FunB("ExplosiveFirearms", false, "characterExplosiveFirearms", "Every shot explodes.");
            infiniteAmmo = FunB("InfiniteAmmo", false, "characterInfiniteFirearmAmmo", "Infinite firearm ammo.");
            godMode = FunB("GodMode", false, "characterGodMode", "Nobody can be hurt.");
            fallDamage = FunB("FallDamage", true, "characterFallDamageEnabled", "Fall damage on or off.");
            allowFiring = FunB("AllowFiring", true, "allowFiring", "Players may fire.");
            allowArty = FunB("AllowArtilleryFiring", true, "allowArtyFiring", "Artillery may fire.");

            schedCommand = Config.Bind("Scheduler", "Command", "broadcast CHARGE!", "rc command(s) to run later, without the rc. Separate several with ;");
            // The acceptable range clamps the delay to 5 to 1800 seconds, matching the slider on
            // the Scheduled command section.
            schedDelay = Config.Bind("Scheduler", "DelaySeconds", 60, new ConfigDescription("Seconds from now.", new AcceptableValueRange<int>(5, 1800)));

            broadcasts = new ConfigEntry<string>[3];
            string[] bd = { "Lines raise in 1 minute!", "No firing until LIVE!", "Thanks for playing! Next battle soon." };
            for (int i = 0; i < 3; i++) broadcasts[i] = Config.Bind("Admin", "Broadcast" + (i + 1), bd[i], "Broadcast template " + (i + 1) + ".");
            macroText = new ConfigEntry<string>[2];
            macroText[0] = Config.Bind("Admin", "Macro1", "set characterGodMode false; set allowFiring true; broadcast LIVE!", "Macro 1 (Go live): rc commands separated by ;");
            macroText[1] = Config.Bind("Admin", "Macro2", "ac 30", "Macro 2 (All charge): rc commands separated by ;");
            slayReasons = new ConfigEntry<string>[3];
            string[] sd = { "Out of line", "Firing before LIVE", "Teamkilling" };
            for (int i = 0; i < 3; i++) slayReasons[i] = Config.Bind("Admin", "SlayReason" + (i + 1), sd[i], "Reason for quick slay button " + (i + 1) + " on the player row.");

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
            regTag = Config.Bind("Players", "RegimentTag", "", "Regiment tag to message.");
            regMessage = Config.Bind("Players", "RegimentMessage", "Please listen to the admins.", "Message for the regiment.");
            teamCount = Config.Bind("Players", "ShowTeamCount", false, "Show a live team count box on screen.");

            // These fields are declared further down the class; binding them here still keeps them
            // in the FunSettings section next to the earlier ones.
            dmgScale = Fun("WeaponDamage", 1f, "characterWeaponDamageScale", "Weapon damage multiplier (1 = normal).");
            walkSpeed = Fun("WalkSpeed", 1f, "characterWalkSpeed", "Walk speed multiplier (1 = normal).");
            horseJump = Fun("HorseJump", 1f, "vehicleJumpHeightMultiplier", "Horse jump height multiplier (1 = normal).");
            cannonLoad = Fun("CannonLoading", 1f, "cannonLoadingSpeedMultiplier", "Cannon, rocket and machine gun loading speed (1 = normal).");
            allowBlock = FunB("AllowBlocking", true, "allowBlocking", "Players can block with melee weapons.");
            bulletDrop = FunB("BulletDrop", true, "characterWeaponFirearmApplyDrop", "Bullets drop over distance.");
            infRange = FunB("InfiniteRange", false, "characterWeaponInfiniteRange", "Firearms hit at any range.");
            horseAll = FunB("HorseForEveryone", false, "vehicleHorseForAll", "Everyone spawns with a horse.");
            firstPerson = FunB("ForceFirstPerson", false, "forceFirstPersonMode", "Everyone has to play in first person.");

            fAlerts = Config.Bind("ChatAlerts", "On", true, "Highlight chat messages that mention admin, a watched player or one of your words.");
            alertWords = Config.Bind("ChatAlerts", "Words", "admin, report, help, tk, teamkill, rambo, fic, hack, cheat", "Words that trigger an alert, comma separated (capitals don't matter).");
            watchNames = Config.Bind("ChatAlerts", "WatchedPlayers", "", "Player names to watch, comma separated. Anything they say is highlighted.");
            alertColor = Config.Bind("ChatAlerts", "HighlightColor", AlertColor.Yellow, "Color of the highlight on alerted chat messages and of names in the alert box.");
            alertCustom = Config.Bind("ChatAlerts", "CustomColor", "#FFCC33", "Your own highlight color as a hex code like #FF00AA, used when HighlightColor is Custom.");
            // Changing the color posts a sample alert drawn in the new color, so the admin sees
            // the result at once; AlertHex(0f) returns RRGGBB without a '#', which the markup
            // adds.
            alertColor.SettingChanged += (o, a) => AddAlert("<color=#" + AlertHex(0f) + ">Highlight color</color>: alerts now look like this");
            // A custom hex only affects the highlight when HighlightColor is Custom, so the
            // preview is only posted in that case.
            alertCustom.SettingChanged += (o, a) => { if (alertColor.Value == AlertColor.Custom) AddAlert("<color=#" + AlertHex(0f) + ">Custom color</color>: alerts now look like this"); };

            fWarn = Config.Bind("Warnings", "On", true, "Warn button on player rows and the kill log.");
            // The upper bound is ListSlots (10), the same limit used for the listed-player slots
            // and the teamkill limit.
            warnMax = Config.Bind("Warnings", "MaxWarnings", 3, new ConfigDescription("At this many warnings you are offered a one-click slay or kick.", new AcceptableValueRange<int>(1, ListSlots)));
            warnReason = Config.Bind("Warnings", "Reason", "Follow the event rules", "Reason sent with each warning.");
            shareWarns = Config.Bind("Warnings", "ShareInAdminChat", false, "Also post each warning and kick in admin chat (only logged-in admins see it) so other admins' Easier Admin keeps the same count. Off by default.");
            // Holds "date|name=count;name=count" as written by SaveWarns; the date comes from
            // Today, so an entry from an earlier night is ignored on load.
            warnStore = Config.Bind("Warnings", "Tonight", "", "Saved warning counts for tonight (filled in by Easier Admin).");

            fFic = Config.Bind("FIC", "On", true, "Tag kill log rows where someone shot into a melee their own side was in (firing in charge).");
            ficAlert = Config.Bind("FIC", "Alert", true, "Also show an on-screen alert for each possible FIC.");
            ficMeleeRange = Config.Bind("FIC", "MeleeRange", 3f, new ConfigDescription("A teammate of the shooter this close (metres) to the victim counts as being in melee with them.", new AcceptableValueRange<float>(1f, 8f)));
            ficShooterMin = Config.Bind("FIC", "ShooterDistance", 4f, new ConfigDescription("The shooter must be at least this far (metres) from the victim, so point-blank fights in the melee itself don't count.", new AcceptableValueRange<float>(0f, 20f)));

            fTk = Config.Bind("Teamkills", "On", true, "Count teamkills per player for the night and tag them in the kill log.");
            tkAlert = Config.Bind("Teamkills", "Alert", true, "Show an on-screen alert for every teamkill.");
            tkArty = Config.Bind("Teamkills", "CountArtillery", false, "Also count teamkills by artillery, rockets, explosions and horses (off: only shots and melee).");
            tkMax = Config.Bind("Teamkills", "Limit", 3, new ConfigDescription("At this many teamkills you are offered a one-click warn, slay or kick.", new AcceptableValueRange<int>(1, ListSlots)));
            tkStore = Config.Bind("Teamkills", "Tonight", "", "Saved teamkill counts for tonight (filled in by Easier Admin).");

            // Loading happens after every Bind because LoadWarns and LoadCounts read warnStore and
            // tkStore; stored counts from another night leave the dictionaries empty.
            LoadWarns();
            LoadCounts(tkStore, tks);
        }

        void AddHotkeys()
        {
            // Only macro 1, macro 2 and give-to-all get default keys; the others start as
            // KeyboardShortcut.Empty, whose MainKey is None, which Update and ShowHotkeys treat as
            // unset.
            HK("Macro1", "Run macro 1 (Go live)", new KeyboardShortcut(KeyCode.F9), () => RunMacro(0));
            HK("Macro2", "Run macro 2 (All charge)", new KeyboardShortcut(KeyCode.F10), () => RunMacro(1));
            HK("GiveWeaponToAll", "Give the chosen weapon to everyone", new KeyboardShortcut(KeyCode.F11), () => GiveAll(new[] { pick.Value.ToString() }));
            // n copies the loop index so each lambda keeps its own loadout; capturing i directly
            // would leave every lambda reading 3 after the loop and indexing past the end of
            // loadouts.
            for (int i = 0; i < 3; i++) { int n = i; HK("GiveLoadout" + (n + 1), "Give loadout " + (n + 1) + " to everyone", KeyboardShortcut.Empty, () => GiveAll(Split(loadouts[n].Value))); }
            HK("ToggleKeepGiving", "Turn keep giving on respawn on or off", KeyboardShortcut.Empty, () =>
            {
                // Writing the config value persists it, and Update reads keepGiving on its next
                // poll, so the change applies to the next respawn it sees.
                keepGiving.Value = !keepGiving.Value;
                Tell("Keep giving on respawn: " + (keepGiving.Value ? "ON" : "OFF"));
            });
            HK("StripAll", "Strip everyone's weapons", KeyboardShortcut.Empty, StripAll);
            for (int i = 0; i < 3; i++) { int n = i; HK("Broadcast" + (n + 1), "Send broadcast template " + (n + 1), KeyboardShortcut.Empty, () => Rc("broadcast " + Safe(broadcasts[n].Value))); }
            // Flipping the config value fires the FunB handler, which sends the matching "set
            // characterGodMode ..." when logged on and not suppressed.
            HK("ToggleGodMode", "Turn god mode on or off", KeyboardShortcut.Empty, () => godMode.Value = !godMode.Value);
            HK("ToggleFiring", "Turn allow firing on or off", KeyboardShortcut.Empty, () => allowFiring.Value = !allowFiring.Value);
            HK("ToggleTeamCount", "Show or hide the team count", KeyboardShortcut.Empty, () => teamCount.Value = !teamCount.Value);
        }

        void HK(string key, string name, KeyboardShortcut def, Action run)
        {
            // The hotkey lives under the Hotkeys config section keyed by the stable key, while
            // name is only the label shown in the menu and messages.
            var e = Config.Bind("Hotkeys", key, def, name + ". Set it in game: P menu > Easier Admin > Hotkeys page. AdminHelper uses F6, [ and ].");
            hotkeys.Add(new Hotkey { Name = name, Key = e, Run = run });
        }

        static void Tell(string text)
        {
            // The manager is read before logging so the guard below can check the local player;
            // the log line is written whatever the checks decide.
            var mgr = ClientComponentReferenceManager.ClientInstance;
            Instance.Logger.LogInfo(text);
            // With confirm messages off, feedback stays in the log only.
            if (!Instance.fFeedback.Value) return;
            if (mgr == null || mgr.clientRoundPlayerManager == null || mgr.clientRoundPlayerManager.LocalPlayer == null || !Admin) return;
            // Sends a private message to the admin's own NetworkPlayerID; the text goes through
            // Safe so a ';' inside it cannot end the rc command early.
            mgr.pMenuPanel.ManualConsoleExecute("rc serverAdmin privateMessage " + mgr.clientRoundPlayerManager.LocalPlayer.NetworkPlayerID + " " + Safe(text));
        }

        /// <summary>
        /// An unset shortcut (MainKey None) reads "not set" instead of the shortcut's own text.
        /// </summary>
        static string KeyText(KeyboardShortcut k) => k.MainKey == KeyCode.None ? "not set" : k.ToString();

        ConfigEntry<float> Fun(string key, float def, string rcName, string desc)
        {
            var e = Config.Bind("FunSettings", key, def, new ConfigDescription(desc, new AcceptableValueRange<float>(0f, 10f)));
            // Debounce: each change overwrites this setting's pendingSet entry with a due time 0.4
            // s ahead, so dragging a slider sends only the last value once Update sees the time
            // pass. The invariant "0.##" format keeps '.' as the decimal point and trims zeros,
            // e.g. 2.5 becomes "set characterRunSpeed 2.5" and 1 becomes "... 1".
            e.SettingChanged += (s, a) => { if (!suppress && Admin) pendingSet[rcName] = new KeyValuePair<float, string>(Time.unscaledTime + 0.4f, "set " + rcName + " " + e.Value.ToString("0.##", CultureInfo.InvariantCulture)); };
            return e;
        }
        ConfigEntry<bool> FunB(string key, bool def, string rcName, string desc)
        {
            var e = Config.Bind("FunSettings", key, def, desc);
            // Toggle changes are sent at once, but only when logged on and outside the suppressed
            // resets.
            e.SettingChanged += (s, a) => { if (!suppress && Admin) Rc("set " + rcName + " " + (e.Value ? "true" : "false")); };
            return e;
        }

        void BuildMenu()
        {
            // Creates the Easier Admin tab; each Page below passes a predicate so its feature flag
            // can hide it.
            var tab = PMenu.Header(Guid, "Easier Admin", "hui-p-tab-admin");

            var w = tab.Page(Guid, "Weapons", "hui-p-slay", true, () => fWeapons.Value);
            w.Section(Guid, "Give a weapon", s =>
            {
                // KindName turns enum names like WW1_rifle into the label "WW1 rifle" in the
                // dropdown.
                s.Dropdown("Weapon", pick, KindName);
                s.Button("Give to everyone", () => GiveAll(new[] { pick.Value.ToString() }), "hui-p-tab-players", "Picks one random variant of the chosen type (Musket = any musket) and gives that same weapon to every living player.");
                // Drops every variant of the picked kind from each target, which can be many
                // commands; Rc batches them.
                s.ConfirmButton("Take from everyone", () => TakeAll(pick.Value), "hui-p-slay", "Takes every variant of the chosen weapon away from every living player.");
                s.ConfirmButton("Strip everyone", StripAll, "hui-p-slay", "Removes every weapon from every living player (they keep their fists).");
                s.Toggle("Keep giving on respawn", keepGiving, "hui-p-tab-players");
                s.Toggle("Include bots", includeBots);
            });
            w.Section(Guid, "Loadouts", s =>
            {
                for (int i = 0; i < 3; i++) { int n = i; s.Button("Give loadout " + (n + 1), () => GiveAll(Split(loadouts[n].Value)), "hui-p-tab-players", "Gives loadout " + (n + 1) + " to every living player."); }
                // Text fields edit the loadout config directly; the Give buttons read
                // loadouts[n].Value at click time, so edits apply on the next click.
                for (int i = 0; i < 3; i++) s.TextField("Loadout " + (i + 1), loadouts[i]);
            });

            var f = tab.Page(Guid, "Fun Settings", "hui-p-menu-ray-gun", true, () => fFun.Value);
            f.Section(Guid, "Switches", s =>
            {
                // The page holds only local values, so this pushes all twenty settings in one go
                // to bring the server in line with what is shown.
                s.Button("Apply all to server", ApplyAllFun, null, "Sends every switch and slider as shown here, so the server matches the page (the page cannot read the server's current settings).");
                s.ConfirmButton("Reset to default", ResetFun, null, "Sends rc set default and puts every setting back.");
                s.Toggle("Allow firing", allowFiring); s.Toggle("Allow artillery", allowArty); s.Toggle("Allow blocking", allowBlock);
                s.Toggle("God mode", godMode); s.Toggle("Fall damage", fallDamage); s.Toggle("Infinite ammo", infiniteAmmo); s.Toggle("Explosive firearms", explosive);
                s.Toggle("Bullet drop", bulletDrop); s.Toggle("Infinite range", infRange); s.Toggle("Horse for everyone", horseAll); s.Toggle("Force first person", firstPerson);
            });
            f.Section(Guid, "Sliders", s =>
            {
                // The sliders use narrower minimums than the 0 to 10 config range for several
                // settings, so the slider cannot reach 0 where the config would allow it.
                s.Slider("Weapon damage", dmgScale, 0.1f, 5f, 0.1f, "0.0"); s.Slider("Run speed", runSpeed, 0.2f, 5f, 0.1f, "0.0"); s.Slider("Walk speed", walkSpeed, 0.2f, 5f, 0.1f, "0.0");
                s.Slider("Jump force", jumpForce, 0.2f, 10f, 0.1f, "0.0"); s.Slider("Horse jump", horseJump, 0.2f, 5f, 0.1f, "0.0"); s.Slider("Explosion size", explosionSize, 0.2f, 10f, 0.1f, "0.0");
                s.Slider("Explosion knockback", explosionKnock, 0f, 10f, 0.1f, "0.0"); s.Slider("Ragdoll force", ragdoll, 0f, 10f, 0.1f, "0.0"); s.Slider("Cannon loading speed", cannonLoad, 0.2f, 5f, 0.1f, "0.0");
            });
            f.Section(Guid, "Scheduled command", s =>
            {
                s.Button("Schedule", () => Schedule(schedCommand.Value, schedDelay.Value), null, "Runs the command after the delay (only while you are in the server).");
                // Clears only scheduled commands; pending slider sends and respawn gives are
                // separate lists and stay queued.
                s.ConfirmButton("Cancel all", () => { scheduled.Clear(); Tell("Easier Admin: scheduled commands cancelled."); });
                s.TextField("Command (no rc)", schedCommand);
                s.Slider("Delay (seconds)", schedDelay, 5, 1800);
            });

            var a = tab.Page(Guid, "Admin", "hui-p-tab-admin", true, () => fAdmin.Value);
            a.Section(Guid, "Macros and broadcasts", s =>
            {
                s.Button("Run macro 1", () => RunMacro(0)); s.Button("Run macro 2", () => RunMacro(1));
                for (int i = 0; i < 3; i++) { int n = i; s.Button("Broadcast " + (n + 1), () => Rc("broadcast " + Safe(broadcasts[n].Value)), null, "Sends broadcast " + (n + 1) + " to everyone."); }
                s.TextField("Macro 1", macroText[0]); s.TextField("Macro 2", macroText[1]);
                for (int i = 0; i < 3; i++) s.TextField("Broadcast " + (i + 1), broadcasts[i]);
            });
            a.Section(Guid, "Warnings and slays", s =>
            {
                s.Button("Show tonight's warnings", ShowWarns, "hui-p-tab-admin", "Sends you a private message with every player warned tonight.");
                // Clears the in-memory counts and writes the empty set so a restart the same night
                // does not bring them back.
                s.ConfirmButton("Reset warnings", () => { warns.Clear(); SaveWarns(); Tell("Warnings reset."); });
                s.Toggle("Share warnings in admin chat", shareWarns);
                s.Slider("Warnings before slay / kick", warnMax, 1, ListSlots);
                s.TextField("Warning reason", warnReason);
                for (int i = 0; i < 3; i++) s.TextField("Slay reason " + (i + 1), slayReasons[i]);
            });
            a.Section(Guid, "Chat alerts", s =>
            {
                s.Toggle("Chat alerts", fAlerts, "hui-p-tab-admin");
                s.Button("Clear alerts", () => alerts.Clear());
                s.Dropdown("Highlight color", alertColor, null);
                s.TextField("Alert words", alertWords); s.TextField("Watched players", watchNames);
            });
            a.Section(Guid, "Teamkills and FIC", s =>
            {
                s.Toggle("Count teamkills", fTk, "hui-p-slay");
                s.Toggle("Alert on every teamkill", tkAlert);
                s.Toggle("Count artillery and explosions", tkArty);
                s.Toggle("Tag possible FIC kills", fFic, "hui-p-slay");
                s.Toggle("FIC alert", ficAlert);
                // Lists tonight's teamkillers, highest count first, as "name count" pairs.
                s.Button("Show tonight's teamkills", () => Tell(tks.Count == 0 ? "No teamkills tonight." : "Teamkills tonight: " + string.Join(", ", tks.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray())), "hui-p-tab-admin");
                s.Button("Show FIC this round", () => Tell(ficCount.Count == 0 ? "No possible FIC kills yet." : "Possible FIC: " + string.Join(", ", ficCount.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray())));
                // Teamkills are saved to tkStore, but FIC counts live only in memory, so only tks
                // needs saving here.
                s.ConfirmButton("Reset counts", () => { tks.Clear(); SaveCounts(tkStore, tks); ficCount.Clear(); Tell("Teamkill and FIC counts reset."); });
                s.Slider("Teamkills before warn / slay / kick", tkMax, 1, ListSlots);
                s.Slider("FIC melee range (m)", ficMeleeRange, 1f, 8f, 0.5f, "0.0");
                s.Slider("FIC shooter at least (m)", ficShooterMin, 0f, 20f, 0.5f, "0.0");
            });

            var p = tab.Page(Guid, "Players", "hui-p-tab-players", true, () => fPlayers.Value);
            p.Section(Guid, "Regiment messages", s =>
            {
                s.Button("Message regiment", () => MessageRegiment(regMessage.Value), "hui-p-players-regiment");
                // MessageRegiment returns early with a prompt when the tag is empty, so the
                // trimmed tag here is never sent on its own.
                s.Button("Ask to swap sides", () => MessageRegiment((regTag.Value ?? "").Trim() + " please swap sides for the remainder of the event!!"), "hui-p-players-regiment");
                s.TextField("Regiment tag", regTag); s.TextField("Message", regMessage);
            });
            p.Section(Guid, "Team count", s => s.Toggle("Show team count", teamCount, "hui-p-tab-players"));
            p.Section(Guid, "Teamkills and possible FIC (click a name to open their player row)", s =>
            {
                // A separate throwaway config file in the cache folder with saving turned off; its
                // entries are not real settings, they only give each slot a value whose change
                // event can be caught.
                var cfg = new ConfigFile(System.IO.Path.Combine(Paths.CachePath, "EasierAdmin.slots.cfg"), false) { SaveOnConfigSet = false };
                for (int slot = 0; slot < ListSlots; slot++)
                {
                    // k copies the slot index so each handler and lambda refers to its own slot.
                    int k = slot;
                    var e = cfg.Bind("Slots", "Slot" + k, Flip.A, "");
                    // Each click on a slot flips its Flip value between A and B, which fires this
                    // event and opens that slot's player.
                    e.SettingChanged += (o, args) => OpenListed(k);
                    // The two lambdas compute the slot's current label and whether a name occupies
                    // it; both read ListNow, so the slots follow the live ranking.
                    s.Cycle("Listed player " + (k + 1), e, v => SlotText(k), v => SlotName(k) != null);
                }
                s.Button("Clear the player search", () => SetSearch(""), "hui-p-tab-players", "Shows everyone in the player list again.");
            });

            // A second tab holding the feature switches, so pages hidden through their flags can
            // be turned back on from here.
            var about = PMenu.ModTab(Guid, "Easier Admin", "hui-p-tab-admin");
            var hot = tab.Page(Guid, "Hotkeys", "hui-p-tab-admin", true, () => fHotkeys.Value);
            hot.Section(Guid, "Click an action, then press its key (Esc cancels, Backspace clears)", s =>
            {
                // hh copies the loop variable so each button starts listening for its own hotkey.
                foreach (var h in hotkeys) { var hh = h; s.Button(hh.Name, () => StartListening(hh), null, "Hold Ctrl, Shift or Alt with the key for a combination."); }
                s.Button("Show my hotkeys", ShowHotkeys, "hui-p-tab-admin", "Sends you a private message listing every hotkey.");
                s.ConfirmButton("Reset hotkeys", () =>
                {
                    // DefaultValue is typed object, so it is cast back to KeyboardShortcut;
                    // setting the value persists the default.
                    foreach (var h in hotkeys) h.Key.Value = (KeyboardShortcut)h.Key.DefaultValue;
                    Tell("Hotkeys reset to defaults.");
                });
            });

            about.Section(Guid, "Pages", s => { s.Toggle("Weapons page", fWeapons); s.Toggle("Fun Settings page", fFun); s.Toggle("Admin page", fAdmin); s.Toggle("Players page", fPlayers); s.Toggle("Hotkeys", fHotkeys); });
            about.Section(Guid, "Player row and kill log buttons", s => { s.Toggle("Give weapon", fRowGive); s.Toggle("Give loadout 1", fRowLoadout); s.Toggle("Strip weapons", fRowStrip); s.Toggle("Quick slays", fRowSlay); s.Toggle("Kill log actions", fKillLog); });
            about.Section(Guid, "Messages", s => s.Toggle("Confirm messages", fFeedback));
            about.Section(Guid, "About", s => s.Button("About Easier Admin", () => Tell("Easier Admin 1.3.2 by prilaria (Discord)")));

            // RyLib passes the clicked player's id; the give uses that player alone, so they get
            // their own random variant.
            PlayerRow.AddAction(Guid, "Give weapon", StockRowButton.Reward, id => { Give(new[] { id }, new[] { pick.Value.ToString() }); Tell("Gave a " + KindName(pick.Value).ToLowerInvariant() + " to player " + id + "."); }, () => fRowGive.Value);
            PlayerRow.AddAction(Guid, "Give loadout 1", StockRowButton.Reward, id => { Give(new[] { id }, Split(loadouts[0].Value)); Tell("Gave loadout 1 to player " + id + "."); }, () => fRowLoadout.Value);
            PlayerRow.AddAction(Guid, "Strip weapons", StockRowButton.Kick, id => { Rc("carbonPlayers dropAllWeapons " + id); Tell("Stripped the weapons of player " + id + "."); }, () => fRowStrip.Value);
            // n copies the index so each of the three slay buttons sends its own configured
            // reason.
            for (int i = 0; i < 3; i++) { int n = i; PlayerRow.AddAction(Guid, "Slay (reason " + (n + 1) + ")", StockRowButton.Slay, id => { Rc("serverAdmin slay " + id + " " + Safe(slayReasons[n].Value)); Tell("Slew player " + id + ": " + slayReasons[n].Value); }, () => fRowSlay.Value); }
            PlayerRow.AddAction(Guid, "Warn", StockRowButton.Kick, Warn, () => fWarn.Value);
            // KickWarned kicks only on a second click within 5 seconds, and only once the player
            // has reached the warning limit.
            PlayerRow.AddAction(Guid, "Kick (warnings)", StockRowButton.KickBan, id => KickWarned(id), () => fWarn.Value);
            PlayerRow.AddAction(Guid, "Watch in chat", StockRowButton.Admin, WatchToggle, () => fAlerts.Value);
            // Turns on RyLib's shared kill-log action panel, gated by the flag; the row actions
            // above appear there too.
            KillLog.EnableActions(Guid, () => fKillLog.Value);
        }

        // ---------------------------------------------------------------- actions

        static bool Admin => ClientRemoteConsoleAccessManager.loggedOn;

        // Free text put into an rc command: a ';' would start another command, so it becomes a
        // comma, and line breaks become spaces.
        static string Safe(string s) => (s ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Trim();

        /// <summary>
        /// Single-command form; goes through the same batching path as the list form.
        /// </summary>
        static void Rc(string cmd) => Rc(new[] { cmd });

        static void Rc(IEnumerable<string> cmds)
        {
            var mgr = ClientComponentReferenceManager.ClientInstance;
            // Outside a server the commands are dropped and only a warning is logged.
            if (mgr == null || mgr.pMenuPanel == null) { Instance.Logger.LogWarning("not in a server"); return; }
            // Empty entries are removed first, so a macro ending in ';' or a null pick adds
            // nothing.
            var all = cmds.Where(x => !string.IsNullOrEmpty(x)).ToList();
            // Sends up to 8 commands per rc line, joined by " ; ". Example: 20 commands become
            // three executions holding 8, 8 and 4 commands.
            for (int i = 0; i < all.Count; i += 8) mgr.pMenuPanel.ManualConsoleExecute("rc " + string.Join(" ; ", all.Skip(i).Take(8).ToArray()));
        }

        /// <summary>
        /// A value copy of the fields read when Players was called, so later changes to the live
        /// player object are not reflected.
        /// </summary>
        struct PlayerSnapshot { public int Id; public string Name; public string Tag; public FactionCountry Faction; public PlayerClass Class; public bool Bot; public bool Alive; }

        static List<PlayerSnapshot> Players()
        {
            var r = new List<PlayerSnapshot>();
            var mgr = ClientComponentReferenceManager.ClientInstance;
            // Returns an empty list when not in a round, so Targets, the team count and NameOf
            // simply find nobody.
            if (mgr == null || mgr.clientRoundPlayerManager == null) return r;

            var cm = mgr.clientRoundPlayerManager;
            // The local player is added after the round list; seen keeps one entry per
            // NetworkPlayerID if it is also in that list.
            var seen = new HashSet<int>();

            foreach (ClientRoundPlayerProxy proxy in cm.roundPlayersList)
            {
                Add(r, seen, proxy);
            }

            Add(r, seen, cm.LocalPlayer);
            return r;
        }

        static void Add(List<PlayerSnapshot> r, HashSet<int> seen, RoundPlayer p)
        {
            // Null players and ids already added are skipped; seen.Add both tests and records the
            // id.
            if (p == null || !seen.Add(p.NetworkPlayerID)) return;
            // Each lookup allows missing round info: name falls back to "Player <id>", tag to
            // empty, faction and class to enum defaults.
            var rpi = p.PlayerRoundInformation;
            var details = rpi != null ? rpi.InitialDetails : null;
            r.Add(new PlayerSnapshot
            {
                Id = p.NetworkPlayerID,
                Name = details != null ? (string.IsNullOrEmpty(details.DisplayName) ? details.Name : details.DisplayName) : "Player " + p.NetworkPlayerID,
                Tag = details != null ? (details.RegimentTag ?? "") : "",
                Faction = p.PlayerStartData != null ? p.PlayerStartData.Faction : default(FactionCountry),
                Class = p.PlayerStartData != null ? p.PlayerStartData.ClassType : default(PlayerClass),
                Bot = rpi != null && rpi.IsCarbonPlayer,
                Alive = p.PlayerBase != null && p.PlayerBase.SpawnedAndAlive
            });
        }

        /// <summary>
        /// Living players only, with bots kept out unless IncludeBots is on; used by every
        /// give-to-all, take and strip action.
        /// </summary>
        static IEnumerable<int> Targets() => Players().Where(p => p.Alive && (Instance.includeBots.Value || !p.Bot)).Select(p => p.Id);

        // ---------------------------------------------------------------- weapons

        static WeaponKind? KindOf(string w)
        {
            // Order matters: Rifle_Long_Rifle is tested before the Rifle_ prefix, the axe-like and
            // fun Sword_ names before Sword_, and _No_Bayonet before the rifle names. Example:
            // "Sword_Frying_Pan" returns Fun_item, not Sword.
            if (w.StartsWith("Musket_")) return WeaponKind.Musket;
            if (w == "Rifle_Long_Rifle") return WeaponKind.Long_rifle;
            if (w.StartsWith("Rifle_")) return WeaponKind.Rifle;
            if (w.StartsWith("Carbine_")) return WeaponKind.Carbine;
            if (w.StartsWith("Blunderbuss_")) return WeaponKind.Blunderbuss;
            if (w.StartsWith("Pistol_")) return WeaponKind.Pistol;
            if (w.StartsWith("Axe") || w == "Sword_Battle_Axe" || w == "Sword_War_Hammer" || w == "Sword_Tomahawk") return WeaponKind.Axe_or_hammer;
            if (w.StartsWith("Sword_Frying_Pan") || w.EndsWith("_Bottle") || w == "Sword_Peg_Leg") return WeaponKind.Fun_item;
            if (w.StartsWith("Sword_")) return WeaponKind.Sword;
            if (w.StartsWith("Spontoon_")) return WeaponKind.Pike_or_halberd;
            if (w.StartsWith("Knife_")) return WeaponKind.Knife;
            if (w.StartsWith("Frontlines_"))
            {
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
            // Names matching no rule, including Frontlines_ names that fit none of the inner
            // tests, have no kind and are never handed out through a kind.
            return null;
        }

        /// <summary>
        /// Built once on the first Variants call and kept for the life of the process; every
        /// WeaponKind gets an entry, possibly an empty array.
        /// </summary>
        static Dictionary<WeaponKind, string[]> kinds;
        static string[] lastAll;            // what Give to everyone actually handed out
        static string lastAllFor;           // the loadout that produced it
        /// <summary>
        /// Variants are Weapon enum names whose KindOf matches the kind and that also parse as
        /// WeaponType, so only names the give commands use are included.
        /// </summary>
        static string[] Variants(WeaponKind k)
        {
            if (kinds == null)
            {
                kinds = new Dictionary<WeaponKind, string[]>();
                foreach (WeaponKind kk in Enum.GetValues(typeof(WeaponKind)))
                    kinds[kk] = Enum.GetNames(typeof(Weapon))
                        .Where(n => KindOf(n) == kk && IsWeapon(n)).ToArray();
            }
            return kinds[k];
        }
        static bool IsWeapon(string n)
        {
            // Parse failure means "not a weapon"; the exception cost is paid only while the cache
            // is built.
            try { Enum.Parse(typeof(WeaponType), n); return true; } catch { return false; }
        }
        static string KindName(WeaponKind k) => k.ToString().Replace("_", " ");

        static bool TryKind(string token, out WeaponKind k)
        {
            // Spaces and hyphens become underscores and case is ignored, and a trailing 's' on
            // either side is allowed, so "ww1 rifle" and "Muskets" resolve to WW1_rifle and
            // Musket.
            string t = token.Trim().Replace(" ", "_").Replace("-", "_");
            foreach (WeaponKind kk in Enum.GetValues(typeof(WeaponKind)))
                if (string.Equals(kk.ToString(), t, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kk.ToString(), t + "s", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kk.ToString() + "s", t, StringComparison.OrdinalIgnoreCase)) { k = kk; return true; }
            // On failure the out value is Musket, which callers ignore because they check the
            // return value.
            k = WeaponKind.Musket;
            return false;
        }

        // Exact weapon names you type are checked against the game's weapon list first,
        // so a typo is reported instead of silently failing on the server with nothing back.
        static string[] Valid(string[] weapons)
        {
            // Kinds are rewritten to their enum name and exact names to the WeaponType spelling,
            // so " muskets , bad " becomes ["Musket"] and "bad" is reported.
            var ok = new List<string>();
            var bad = new List<string>();
            foreach (var raw in weapons)
            {
                string w = raw.Trim();
                // Blank tokens, such as those left by a trailing comma, are skipped without a
                // report.
                if (w.Length == 0) continue;
                WeaponKind k;
                if (TryKind(w, out k)) { ok.Add(k.ToString()); continue; }
                try { ok.Add(((WeaponType)Enum.Parse(typeof(WeaponType), w, true)).ToString()); }
                catch { bad.Add(w); }
            }
            // Unknown names are reported once per call, then dropped; the valid rest is still
            // given.
            if (bad.Count > 0) Tell("Unknown weapon name(s), skipped: " + string.Join(", ", bad.ToArray()));
            return ok.ToArray();
        }

        /// <summary>
        /// One shared generator, so repeated picks in quick succession do not repeat the same seed.
        /// </summary>
        static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Returns an exact name unchanged, a random variant for a kind, or null when the kind has
        /// no variants; callers drop the null.
        /// </summary>
        static string Pick(string token)
        {
            WeaponKind k;
            if (!TryKind(token, out k)) return token; // an exact weapon name, used as is
            var v = Variants(k);
            return v.Length == 0 ? null : v[Rng.Next(v.Length)];
        }

        /// <summary>
        /// Validates the list again; when fed GiveAll's picks, these are exact names that pass
        /// through Valid and Pick unchanged.
        /// </summary>
        static void Give(IEnumerable<int> ids, string[] weapons)
        {
            weapons = Valid(weapons);
            var cmds = new List<string>();
            // One pickup command per player and weapon, each calling Pick again. Example: ids [5,
            // 7] with ["Musket"] give each player a separately drawn musket.
            foreach (var id in ids) foreach (var w in weapons)
            {
                var pick = Pick(w);
                if (pick != null) cmds.Add("carbonPlayers pickupWeapon " + id + " " + pick);
            }
            Rc(cmds);
        }

        static string Describe(string w)
        {
            WeaponKind k;
            // A kind is shown as its lowercase label, any other name through Nice.
            return TryKind(w, out k) ? KindName(k).ToLowerInvariant() : Nice(w);
        }

        // One variant is picked per loadout entry, and every player gets those same picks.
        static void GiveAll(string[] weapons)
        {
            // The target list is taken before any command is built, so the count in the message
            // matches those who were given weapons.
            var ids = Targets().ToList();
            weapons = Valid(weapons);
            if (weapons.Length == 0) { Tell("Nothing to give: the loadout is empty or has no valid weapon names."); return; }
            // Each entry is picked once here and the same picks go to every player; null picks
            // from empty kinds are dropped.
            var picks = weapons.Select(Pick).Where(w => w != null).ToArray();
            lastAll = picks;
            // Records the validated tokens, e.g. "Musket" or "Musket,Pistol", for RespawnWeapon to
            // compare against the picker.
            lastAllFor = string.Join(",", weapons);
            Give(ids, picks);
            Tell("Gave " + string.Join(", ", picks.Select(Nice).ToArray()) + " to " + ids.Count + " living players.");
        }

        // Keep giving on respawn should repeat what you last clicked, not snap back to the picker.
        static string[] RespawnWeapon()
        {
            // Reuses the last picks only when they came from a single-entry give of the currently
            // picked kind. Example: after giving loadout "Musket, Pistol", lastAllFor is
            // "Musket,Pistol", so respawns get a fresh random musket instead.
            return lastAll != null && lastAllFor == Instance.pick.Value.ToString() ? lastAll : new[] { Instance.pick.Value.ToString() };
        }

        static void TakeAll(WeaponKind k)
        {
            var ids = Targets().ToList();
            // Sends a drop for every variant of the kind to every target, one command each; Rc
            // spreads them over batches of 8.
            Rc(ids.SelectMany(id => Variants(k).Select(w => "carbonPlayers dropWeapon " + id + " " + w)));
            Tell("Took every " + KindName(k).ToLowerInvariant() + " from " + ids.Count + " living players.");
        }

        static void StripAll()
        {
            var ids = Targets().ToList();
            // One dropAllWeapons per living target.
            Rc(ids.Select(id => "carbonPlayers dropAllWeapons " + id));
            Tell("Stripped the weapons of " + ids.Count + " living players.");
        }

        // ---------------------------------------------------------------- messages

        static void MessageRegiment(string text)
        {
            // Tags are compared trimmed and case-insensitive; bots are never messaged.
            string tag = (Instance.regTag.Value ?? "").Trim();
            if (tag.Length == 0) { Tell("Set a regiment tag first."); return; }
            var ids = Players().Where(p => !p.Bot && string.Equals(p.Tag.Trim(), tag, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToList();
            // Each matching player gets a private message; the text goes through Safe so it cannot
            // split the rc line.
            Rc(ids.Select(id => "serverAdmin privateMessage " + id + " " + Safe(text)));
            Tell(ids.Count == 0 ? "Nobody wearing the tag " + tag + " is in the server." : "Messaged " + ids.Count + " players in " + tag + ".");
        }

        // ---------------------------------------------------------------- hotkeys

        void StartListening(Hotkey h)
        {
            // Update starts routing input to Listen on the next frame; the 10-second deadline uses
            // unscaled time so a paused or slowed game does not stretch it.
            listening = h;
            listenUntil = Time.unscaledTime + 10f;
            Tell("Press the key for: " + h.Name + " (now " + KeyText(h.Key.Value) + "). Esc cancels, Backspace clears.");
        }

        void ShowHotkeys()
        {
            // Unset shortcuts are left out of the listing.
            var set = hotkeys.Where(h => h.Key.Value.MainKey != KeyCode.None).Select(h => KeyText(h.Key.Value) + " = " + h.Name).ToArray();
            Tell(set.Length == 0 ? "No hotkeys set." : "Hotkeys: " + string.Join(" | ", set));
        }

        void Listen()
        {
            // The timeout is tested before any key, so a press after 10 seconds is not captured
            // and the hotkey stays as it was.
            if (Time.unscaledTime > listenUntil) { Tell("Hotkey not changed (no key pressed)."); listening = null; return; }
            // Frames with no new key press return early, keeping the full key scan below to frames
            // where something went down.
            if (!Input.anyKeyDown) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Tell("Hotkey not changed."); listening = null; return; }
            // Backspace stores the empty shortcut, which Update treats as unbound.
            if (Input.GetKeyDown(KeyCode.Backspace)) { listening.Key.Value = KeyboardShortcut.Empty; Tell(listening.Name + ": cleared."); listening = null; return; }
            // The full KeyCode list is fetched once and cached in allKeys.
            if (allKeys == null) allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            foreach (KeyCode k in allKeys)
            {
                // Left and right mouse buttons are skipped so the click that started listening is
                // not captured as the new key.
                if (k == KeyCode.None || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
                // Modifiers cannot be the main key; they are read separately as part of the
                // combination.
                if (ModifierKeys.Contains(k)) continue;
                if (!Input.GetKeyDown(k)) continue;
                var mods = new List<KeyCode>();
                // Either side's Ctrl, Shift or Alt is stored as the left key, so a shortcut
                // recorded with the right Ctrl matches the one set with the left.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) mods.Add(KeyCode.LeftControl);
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) mods.Add(KeyCode.LeftShift);
                if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) mods.Add(KeyCode.LeftAlt);
                var sc = new KeyboardShortcut(k, mods.ToArray());
                foreach (var h in hotkeys)
                {
                    if (h == listening) continue;
                    // The same shortcut on another action is cleared, so one key press never runs
                    // two actions. Example: binding F9 to macro 2 while macro 1 holds F9 leaves
                    // macro 1 unset.
                    if (h.Key.Value.Equals(sc))
                    {
                        h.Key.Value = KeyboardShortcut.Empty;
                        Tell(KeyText(sc) + " was on '" + h.Name + "', moved it.");
                    }
                }
                // Points out keys that the message says another tool also uses; the binding is
                // still made.
                if (k == KeyCode.F6 || k == KeyCode.LeftBracket || k == KeyCode.RightBracket)
                    Tell("Note: " + k + " is also used by AdminHelper.");
                listening.Key.Value = sc;
                Tell(listening.Name + " = " + KeyText(sc));
                listening = null;
                // Only the first newly pressed key in KeyCode order is taken, then listening ends.
                return;
            }
        }

        static readonly KeyCode[] ModifierKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };
        static KeyCode[] allKeys;

        static bool Typing()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            // True while a UI or TextMeshPro input field has focus, so typing in chat or a menu
            // text box does not fire hotkeys.
            return go != null && (go.GetComponent<UnityEngine.UI.InputField>() != null || go.GetComponent<TMPro.TMP_InputField>() != null);
        }

        void RunMacro(int i)
        {
            // Split drops empty pieces, so a macro of only ';' and spaces counts as empty.
            var cmds = Split(macroText[i].Value, ';');
            if (cmds.Length == 0) { Tell("Macro " + (i + 1) + " is empty."); return; }
            Rc(cmds);
            Tell("Ran macro " + (i + 1) + ".");
        }

        void Schedule(string cmd, int delay)
        {
            if (string.IsNullOrEmpty((cmd ?? "").Trim())) { Tell("Type a command first."); return; }
            // The due time uses scaled Time.time, which Update compares with Time.time; the
            // command text is split on ';' only when it fires.
            scheduled.Add(new KeyValuePair<float, string>(Time.time + delay, cmd));
            Tell("Scheduled in " + delay + " s: " + cmd);
        }

        /// <summary>
        /// True during the fun resets so their SettingChanged handlers send nothing.
        /// </summary>
        bool suppress;
        /// <summary>
        /// Keyed by server setting name, holding (unscaled due time, full command); a newer change
        /// for the same setting replaces the older one.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<float, string>> pendingSet = new Dictionary<string, KeyValuePair<float, string>>();
        /// <summary>
        /// Team-count snapshot that OnGUI refreshes at most every 0.5 s; OnGUI can run several
        /// times a frame, so this avoids rebuilding the player list each call.
        /// </summary>
        List<PlayerSnapshot> cache = new List<PlayerSnapshot>();
        float cacheAt;

        // game settings switches and sliders
        ConfigEntry<float> dmgScale, walkSpeed, horseJump, cannonLoad;
        ConfigEntry<bool> allowBlock, bulletDrop, infRange, horseAll, firstPerson;

        ConfigEntry<bool> fAlerts;
        ConfigEntry<string> alertWords, watchNames;
        ConfigEntry<AlertColor> alertColor;
        ConfigEntry<string> alertCustom;
        /// <summary>
        /// Newest first, at most 6, each kept 25 seconds; static so the static prefixes can add to
        /// it.
        /// </summary>
        static readonly List<Alert> alerts = new List<Alert>();
        class Alert { public float Until; public string Text; }

        ConfigEntry<bool> fWarn, shareWarns;
        ConfigEntry<int> warnMax;
        ConfigEntry<string> warnReason, warnStore;
        /// <summary>
        /// Keyed by player name, case-insensitive, not by id, so a count follows the name across
        /// reconnects.
        /// </summary>
        static readonly Dictionary<string, int> warns = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        static void LoadWarns()
        {
            warns.Clear();
            // Expected format "date|PlayerA=2;PlayerB=1"; a missing '|' or a different date loads
            // nothing.
            var p = (Instance.warnStore.Value ?? "").Split('|');
            if (p.Length < 2 || p[0] != Today()) return;
            foreach (var kv in p[1].Split(';'))
            {
                int eq = kv.LastIndexOf('=');
                int n;
                // Splits at the last '=' and skips entries with no name or a non-numeric count.
                if (eq > 0 && int.TryParse(kv.Substring(eq + 1), out n)) warns[kv.Substring(0, eq)] = n;
            }
        }
        /// <summary>
        /// ';', '|' and '=' are removed from names so the string can be parsed back; a name such as
        /// "A=B" is stored and reloaded as "AB".
        /// </summary>
        static void SaveWarns() { Instance.warnStore.Value = Today() + "|" + string.Join(";", warns.Select(k => k.Key.Replace(";", "").Replace("|", "").Replace("=", "") + "=" + k.Value).ToArray()); }
        ConfigEntry<bool> fFic;
        ConfigEntry<bool> ficAlert;
        ConfigEntry<float> ficMeleeRange, ficShooterMin;
        /// <summary>
        /// Only in memory and only cleared by Reset counts, unlike the saved teamkill counts.
        /// </summary>
        static readonly Dictionary<string, int> ficCount = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One pending offer shared by warnings and teamkills; a newer Offer or OfferTk replaces
        /// whatever was showing, and -1 means none.
        /// </summary>
        static int offerId = -1; static string offerName, offerText, offerReason; static bool offerWarn;
        static float offerUntil;
        /// <summary>
        /// The player armed for a warnings kick and when the arm lapses; -1 means nothing armed.
        /// </summary>
        static int kickArmId = -1;
        static float kickArmUntil;
        /// <summary>
        /// Shows the slay/kick box for 30 seconds without a Warn button and adds an alert naming
        /// the player.
        /// </summary>
        static void Offer(int id, string name, int n) { offerId = id; offerName = name; offerUntil = Time.unscaledTime + 30f; offerWarn = false; offerText = "<b>" + name + "</b> has had their <b>" + Ordinal(n) + "</b> warning. Slay or kick?"; offerReason = "Too many warnings: " + Instance.warnReason.Value; AddAlert("<color=#ff6a5a><b>" + Ordinal(n) + " warning</b></color> " + name); }
        /// <summary>
        /// The teamkill version adds a Warn button when warnings are on, and adds no alert since
        /// TrackTk already posts one.
        /// </summary>
        static void OfferTk(int id, string name, int n) { offerId = id; offerName = name; offerUntil = Time.unscaledTime + 30f; offerWarn = Instance.fWarn.Value; offerText = "<b>" + name + "</b> has <b>" + n + "</b> teamkills tonight. Warn, slay or kick?"; offerReason = "Teamkilling (" + n + " teamkills)"; }

        ConfigEntry<bool> fTk, tkAlert, tkArty;
        ConfigEntry<int> tkMax;
        ConfigEntry<string> tkStore;
        static readonly Dictionary<string, int> tks = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts a teamkill under the killer's name, saves it, tags the kill-log row and alerts,
        /// then offers action at the limit.
        /// </summary>
        static void TrackTk(ClientRoundPlayer killer, ClientRoundPlayer victim, PlayerKilledPlayerScorableAction a)
        {
            // By default only shot and melee teamkills count; other methods count only when
            // CountArtillery is on.
            if (!(a.KilledMethod == KilledMethod.Shot || a.KilledMethod == KilledMethod.Melee) && !Instance.tkArty.Value) return;
            // If the stored date is from an earlier night, tonight's count starts from zero.
            if ((Instance.tkStore.Value ?? "").Split('|')[0] != Today()) tks.Clear();
            string name = PName(killer);
            int n; tks.TryGetValue(name, out n);
            tks[name] = ++n;
            SaveCounts(Instance.tkStore, tks);
            // The same killLogTag slot carries the TK tag into the kill log row.
            killLogTag = " <color=#ff9a3d><b>[TK " + n + "]</b></color>";
            string m = a.KilledMethod == KilledMethod.Shot ? "shot" : a.KilledMethod == KilledMethod.Melee ? "melee" : a.KilledMethod.ToString();
            if (Instance.tkAlert.Value) AddAlert("<color=#ff9a3d><b>Teamkill</b></color> " + name + " killed " + PName(victim) + " (" + m + ", " + Ordinal(n) + " tonight)");
            // The offer is made again on each teamkill at or above the limit, not only the first
            // time it is reached.
            if (n >= Instance.tkMax.Value) OfferTk(killer.NetworkPlayerID, name, n);
        }

        /// <summary>
        /// Returns -2 when the local player is unknown, a value no real sender id is compared equal
        /// to.
        /// </summary>
        static int LocalId() { var mgr = ClientComponentReferenceManager.ClientInstance; return mgr != null && mgr.clientRoundPlayerManager != null && mgr.clientRoundPlayerManager.LocalPlayer != null ? mgr.clientRoundPlayerManager.LocalPlayer.NetworkPlayerID : -2; }
        /// <summary>
        /// Strips anything between '&lt;' and '&gt;' so rich-text tags do not break matching or the
        /// alert text.
        /// </summary>
        static string Clean(string s) { return System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", ""); }

        static readonly Dictionary<AlertColor, string> AlertPresets = new Dictionary<AlertColor, string>
        {
            { AlertColor.Yellow, "#FFCC33" }, { AlertColor.Orange, "#FF8A2A" }, { AlertColor.Red, "#FF4A3D" }, { AlertColor.Pink, "#FF5FB0" },
            { AlertColor.Purple, "#A979FF" }, { AlertColor.Blue, "#4A9DFF" }, { AlertColor.Cyan, "#33E0E0" }, { AlertColor.Green, "#4BDB6A" }, { AlertColor.White, "#FFFFFF" }
        };
        static string AlertHex(float lighten)
        {
            // Fallback color used when Instance is not ready or the hex does not parse.
            UnityEngine.Color c = new UnityEngine.Color(1f, 0.8f, 0.2f);
            if (Instance != null)
            {
                string h = Instance.alertColor.Value == AlertColor.Custom ? (Instance.alertCustom.Value ?? "").Trim() : AlertPresets[Instance.alertColor.Value];
                // A custom value typed without '#' gets one added before parsing.
                if (h.Length > 0 && h[0] != '#') h = "#" + h;
                UnityEngine.Color parsed;
                if (UnityEngine.ColorUtility.TryParseHtmlString(h, out parsed)) c = parsed;
            }
            // lighten mixes toward white, clamped to 0..1; 0.45 blends 45% white, used for the
            // highlighted chat text.
            c = UnityEngine.Color.Lerp(c, UnityEngine.Color.white, UnityEngine.Mathf.Clamp01(lighten));
            c.a = 1f;
            // Alpha is forced to 1 and the result is six hex digits without '#', which callers
            // prefix and may append their own alpha to.
            return UnityEngine.ColorUtility.ToHtmlStringRGB(c);
        }

        static void AddAlert(string text)
        {
            // Each alert gets a local HH:mm stamp and a 25-second unscaled lifetime.
            alerts.Insert(0, new Alert { Until = Time.unscaledTime + 25f, Text = System.DateTime.Now.ToString("HH:mm") + "  " + text });
            // Past 6 entries the oldest, at the end, is dropped.
            if (alerts.Count > 6) alerts.RemoveAt(alerts.Count - 1);
        }

        /// <summary>
        /// Harmony prefix on chat display; textEntry is by ref, so changes here alter the text
        /// shown. It returns void, so the original method always runs afterward.
        /// </summary>
        static void ChatPrefix(int playerID, ref string textEntry, TextChatEntryType entryType, TextChatChannel channel)
        {
            try
            {
                // Non-admins see chat untouched.
                if (Instance == null || !Admin || string.IsNullOrEmpty(textEntry)) return;
                string plain = Clean(textEntry);
                // Admin-channel lines in the form Warn sends through AdminChat keep counts in step
                // between admins; they return here without raising a chat alert.
                if (channel == TextChatChannel.ADMIN && plain.Contains("[EA] WARN "))
                {
                    // Captures count, limit, name and id from "[EA] WARN n/max name (#id):
                    // reason".
                    var m = System.Text.RegularExpressions.Regex.Match(plain, @"\[EA\] WARN (\d+)/(\d+) (.+?) \(#(\d+)\)");
                    // The admin's own shared warnings are skipped, since Warn already counted
                    // them.
                    if (m.Success && playerID != LocalId())
                    {
                        int n = int.Parse(m.Groups[1].Value), max = int.Parse(m.Groups[2].Value);
                        string name = m.Groups[3].Value;
                        int known;
                        warns.TryGetValue(name, out known);
                        // Counts only ever rise from shared messages, so a late or repeated
                        // message cannot lower a count.
                        if (n > known) { warns[name] = n; SaveWarns(); }
                        if (n >= max) Offer(int.Parse(m.Groups[4].Value), name, n);
                    }
                    return;
                }
                // Alerts cover only normal chat from other players with a real sender id.
                if (!Instance.fAlerts.Value || entryType != TextChatEntryType.CHAT_ENTRY || playerID < 0 || playerID == LocalId()) return;
                string sender = NameOf(playerID), lower = plain.ToLowerInvariant(), why = null;
                foreach (var w in Split(Instance.watchNames.Value, ','))
                    if (string.Equals(w, sender, System.StringComparison.OrdinalIgnoreCase)) { why = "watched"; break; }
                if (why == null)
                    foreach (var w in Split(Instance.alertWords.Value, ','))
                        if (System.Text.RegularExpressions.Regex.IsMatch(lower, @"(^|\W)" + System.Text.RegularExpressions.Regex.Escape(w.ToLowerInvariant()) + @"($|\W)")) { why = w; break; }
                if (why == null) return;
                // Wraps the original text in a translucent mark of the alert color ("55" appended
                // as alpha) and a lighter text color.
                textEntry = "<mark=#" + AlertHex(0f) + "55><color=#" + AlertHex(0.45f) + ">" + textEntry + "</color></mark>";
                // The alert box copy is plain text cut to 90 characters with "..." added.
                AddAlert("<color=#" + AlertHex(0f) + ">" + sender + "</color> (" + channel.ToString() + "): " + (plain.Length > 90 ? plain.Substring(0, 90) + "..." : plain));
            }
            catch (System.Exception e) { Instance.Logger.LogWarning("chat alert: " + e.Message); }
        }

        static readonly Dictionary<string, string> NiceWw1 = new Dictionary<string, string>
        {
            { "Frontlines_LeeEnfield_MKIII", "Lee-Enfield Mk III" }, { "Frontlines_Mauser_Gewehr_98", "Gewehr 98" },
            { "Frontlines_M1903_Springfield", "M1903 Springfield" }, { "Frontlines_Lebel_Model_1886", "Lebel 1886" },
            { "Frontlines_M1897_Trench_Gun", "M1897 Trench Gun (shotgun)" }, { "Frontlines_MillsGrenade_MKII", "Mills bomb (grenade)" },
            { "Frontlines_Stielhandgranate_1916", "Stielhandgranate (grenade)" }, { "Frontlines_No37_MKI", "No. 37 smoke grenade" },
            { "Frontlines_HandNebelBombe", "Nebelbombe (smoke grenade)" }, { "Frontlines_M1882_Sabre_d_officier", "M1882 officer sabre" },
            { "Frontlines_M1889_infantrie_saebel", "M1889 infantry sabre" }, { "Frontlines_CentralPower_Shovel", "Central Powers shovel" }
        };

        static string Nice(string w)
        {
            if (w.StartsWith("Frontlines_"))
            {
                // A _No_Bayonet variant is looked up under its base name and labelled afterward.
                // Example: "Frontlines_Lebel_Model_1886_No_Bayonet" becomes "WW1 Lebel 1886 (no
                // bayonet)".
                string variant = w.EndsWith("_No_Bayonet") ? w.Substring(0, w.Length - "_No_Bayonet".Length) : w;
                string name;
                // Unmapped WW1 names fall back to the name after "Frontlines_" with underscores
                // turned into spaces.
                if (!NiceWw1.TryGetValue(variant, out name)) name = variant.Substring("Frontlines_".Length).Replace("_", " ");
                return "WW1 " + name + (variant != w ? " (no bayonet)" : "");
            }
            // Other names lose the listed prefixes and underscores, so "Musket_A_B" would read
            // "Musket A B".
            return w.Replace("Spontoon_", "").Replace("Sword_", "").Replace("Axe2H_", "").Replace("Axe1H_", "").Replace("_", " ");
        }

        // Tonight's warnings and teamkills are kept between restarts, but only for the same night:
        // the day rolls over at 6am local time.
        static string Today() { var n = DateTime.Now.AddHours(-6); return n.ToString("yyyy-MM-dd"); }
        /// <summary>
        /// Same format and parsing as LoadWarns, for any count store; used for teamkills.
        /// </summary>
        static void LoadCounts(ConfigEntry<string> store, Dictionary<string, int> d)
        {
            d.Clear();
            var p = (store.Value ?? "").Split('|');
            if (p.Length < 2 || p[0] != Today()) return;
            foreach (var kv in p[1].Split(';'))
            {
                int eq = kv.LastIndexOf('=');
                int n;
                if (eq > 0 && int.TryParse(kv.Substring(eq + 1), out n)) d[kv.Substring(0, eq)] = n;
            }
        }
        /// <summary>
        /// Same encoding as SaveWarns: the date, '|', then name=count pairs with separator
        /// characters stripped from names.
        /// </summary>
        static void SaveCounts(ConfigEntry<string> store, Dictionary<string, int> d) { store.Value = Today() + "|" + string.Join(";", d.Select(k => k.Key.Replace(";", "").Replace("|", "").Replace("=", "") + "=" + k.Value).ToArray()); }

        static void ShowWarns()
        {
            // Highest counts first.
            Tell(warns.Count == 0 ? "No warnings tonight." : "Warnings tonight: " + string.Join(", ", warns.OrderByDescending(k => k.Value).Select(k => k.Key + " " + k.Value).ToArray()));
        }

        void Warn(int id)
        {
            // Clears counts carried over from an earlier night before adding this warning.
            if ((warnStore.Value ?? "").Split('|')[0] != Today()) warns.Clear();
            string name = NameOf(id);
            int n;
            warns.TryGetValue(name, out n);
            n++;
            warns[name] = n;
            SaveWarns();
            int max = warnMax.Value;
            // The player gets "Admin warning n/max" with the configured reason.
            Rc("serverAdmin privateMessage " + id + " Admin warning " + n + "/" + max + ": " + Safe(warnReason.Value));
            // Written in the shape ChatPrefix parses, so other admins' copies pick up the same
            // count; AdminChat sends nothing unless sharing is on.
            AdminChat("[EA] WARN " + n + "/" + max + " " + name + " (#" + id + "): " + warnReason.Value);
            Tell("Warned " + name + " (" + Ordinal(n) + " warning).");
            // Reaching or passing the limit opens the slay/kick offer. Example: with MaxWarnings
            // 3, the third warning sends "3/3" and shows the offer.
            if (n >= max) Offer(id, name, n);
        }

        static string Ordinal(int n)
        {
            int m = n % 100;
            // 11, 12 and 13 (and 111 and so on) take "th"; otherwise the last digit decides, so 21
            // gives "21st" and 112 gives "112th".
            string s = (m >= 11 && m <= 13) ? "th" : (n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th");
            return n + s;
        }

        // Kicking by warnings needs enough warnings and a second click within 5 seconds.
        void KickWarned(int id)
        {
            string name = NameOf(id);
            int n;
            warns.TryGetValue(name, out n);
            // Below the limit nothing is armed.
            if (n < warnMax.Value) { Tell(name + " has " + n + " of " + warnMax.Value + " warnings. Warn first, or kick from the normal Kick button."); return; }
            // A first click, a click on a different player or one after 5 seconds arms instead of
            // kicking.
            if (kickArmId != id || Time.unscaledTime > kickArmUntil)
            {
                kickArmId = id;
                kickArmUntil = Time.unscaledTime + 5f;
                Tell("Click Kick (warnings) again within 5 seconds to kick " + name + ".");
                AddAlert("Click <b>Kick (warnings)</b> again to kick " + name);
                return;
            }
            // Disarmed before kicking so a third click needs a fresh arm.
            kickArmId = -1;
            Rc("serverAdmin kick " + id + " " + n + " warnings: " + Safe(warnReason.Value));
            AdminChat("[EA] KICKED " + name + " after " + n + " warnings");
            Tell("Kicked " + name + ".");
        }

        static void AdminChat(string text)
        {
            // Nothing goes to admin chat unless ShareInAdminChat is on.
            if (!Instance.shareWarns.Value) return;
            try
            {
                var view = uLinkNetworkConnectionsCollection.LocalNetworkView;
                // Writes a chat packet for the ADMIN channel and sends it to the server through
                // the local network view; failures are only logged.
                var stream = view.ObtainBitstreamForRPC();
                SendChatMessagePacket.WriteBitStream(stream, text, (int)TextChatChannel.ADMIN);
                view.SendRPCToServer("scm", stream);
            }
            catch (Exception e) { Instance.Logger.LogWarning("admin chat: " + e.Message); }
        }

        void WatchToggle(int id)
        {
            string name = NameOf(id);
            // Toggles the name in the comma list ignoring case, then rewrites the list joined with
            // ", ".
            var list = Split(watchNames.Value).ToList();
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
        /// Pairs of (due Time.time, command text), run and removed by Update.
        /// </summary>
        readonly List<KeyValuePair<float, string>> scheduled = new List<KeyValuePair<float, string>>();

        // Keep giving on respawn: a give is noted when someone becomes alive, then sent a second later.
        readonly HashSet<int> wasAlive = new HashSet<int>();
        /// <summary>
        /// Pairs of (due Time.time, player id); a give goes out when the time passes, even if
        /// keep-giving was turned off meanwhile.
        /// </summary>
        readonly List<KeyValuePair<float, int>> pendingGive = new List<KeyValuePair<float, int>>();
        /// <summary>
        /// Next Time.time at which Update checks who is alive, every 0.5 s.
        /// </summary>
        float nextPoll;

        // ---------------------------------------------------------------- fun settings

        void ResetFunDisplay()
        {
            // shows the defaults again in the menu, without sending anything to the server
            suppress = true;
            // finally clears suppress even if setting a value throws, so later changes are not
            // silently kept from the server.
            try
            {
                foreach (var e in new[] { runSpeed, jumpForce, explosionSize, explosionKnock, ragdoll, dmgScale, walkSpeed, horseJump, cannonLoad }) e.Value = (float)e.DefaultValue;
                foreach (var e in new[] { explosive, infiniteAmmo, godMode, fallDamage, allowFiring, allowArty, allowBlock, bulletDrop, infRange, horseAll, firstPerson }) e.Value = (bool)e.DefaultValue;
            }
            finally { suppress = false; }
        }

        void ApplyAllFun()
        {
            var inv = CultureInfo.InvariantCulture;
            // Twenty commands, which Rc sends as three rc lines of 8, 8 and 4.
            Rc(new List<string> {
                "set characterRunSpeed " + runSpeed.Value.ToString("0.##", inv), "set characterJumpForce " + jumpForce.Value.ToString("0.##", inv),
                "set explosionScaleMultiplier " + explosionSize.Value.ToString("0.##", inv), "set explosionKnockbackForceMultiplier " + explosionKnock.Value.ToString("0.##", inv),
                "set ragdollForceMultiplier " + ragdoll.Value.ToString("0.##", inv), "set characterExplosiveFirearms " + (explosive.Value ? "true" : "false"),
                "set characterInfiniteFirearmAmmo " + (infiniteAmmo.Value ? "true" : "false"), "set characterGodMode " + (godMode.Value ? "true" : "false"),
                "set characterFallDamageEnabled " + (fallDamage.Value ? "true" : "false"), "set allowFiring " + (allowFiring.Value ? "true" : "false"),
                "set allowArtyFiring " + (allowArty.Value ? "true" : "false"), "set characterWeaponDamageScale " + dmgScale.Value.ToString("0.##", inv),
                "set characterWalkSpeed " + walkSpeed.Value.ToString("0.##", inv), "set vehicleJumpHeightMultiplier " + horseJump.Value.ToString("0.##", inv),
                "set cannonLoadingSpeedMultiplier " + cannonLoad.Value.ToString("0.##", inv), "set allowBlocking " + (allowBlock.Value ? "true" : "false"),
                "set characterWeaponFirearmApplyDrop " + (bulletDrop.Value ? "true" : "false"), "set characterWeaponInfiniteRange " + (infRange.Value ? "true" : "false"),
                "set vehicleHorseForAll " + (horseAll.Value ? "true" : "false"), "set forceFirstPersonMode " + (firstPerson.Value ? "true" : "false")
            });
            Tell("Sent every fun setting to the server.");
        }

        void ResetFun()
        {
            // The server reset goes first; the display reset below is suppressed so the handlers
            // do not send every default again one by one.
            Rc("set default");
            suppress = true;
            try { foreach (var e in new[] { runSpeed, jumpForce, explosionSize, explosionKnock, ragdoll, dmgScale, walkSpeed, horseJump, cannonLoad }) e.Value = (float)e.DefaultValue; foreach (var e in new[] { explosive, infiniteAmmo, godMode, fallDamage, allowFiring, allowArty, allowBlock, bulletDrop, infRange, horseAll, firstPerson }) e.Value = (bool)e.DefaultValue; }
            finally { suppress = false; }
            Tell("Game settings reset to default.");
        }

        /// <summary>
        /// Null becomes an empty array; pieces are trimmed and empties dropped, so "a, ,b," gives
        /// ["a", "b"].
        /// </summary>
        static string[] Split(string s, char sep = ',') => (s ?? "").Split(sep).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

        /// <summary>
        /// Keeps at most the first 14 characters.
        /// </summary>
        static string Short(string s) { return s.Length <= 14 ? s : s.Substring(0, 14); }

        /// <summary>
        /// PlayerSnapshot is a struct, so a missing id yields a default with a null Name, and the
        /// "Player &lt;id&gt;" fallback applies.
        /// </summary>
        static string NameOf(int id) { return Players().FirstOrDefault(x => x.Id == id).Name ?? ("Player " + id); }

        // A possible FIC is a shot kill where a teammate of the shooter stood close to the victim.
        static string killLogTag;

        static void ScorePrefix(ClientRoundPlayer killer, ClientRoundPlayer victim, ScorableAction scorableAction)
        {
            // killLogTag is cleared first so a tag from an earlier kill is never carried onto this
            // one.
            killLogTag = null;
            try
            {
                if (Instance == null || !Admin || killer == null || victim == null || killer == victim) return;
                var a = scorableAction as PlayerKilledPlayerScorableAction;
                if (a == null) return;
                bool tk = a.TeamKill || (killer.PlayerStartData != null && victim.PlayerStartData != null && killer.PlayerStartData.Faction == victim.PlayerStartData.Faction);
                if (tk) { if (Instance.fTk.Value) TrackTk(killer, victim, a); return; }
                if (!Instance.fFic.Value || a.KilledMethod != KilledMethod.Shot) return;
                if (killer.PlayerStartData == null || victim.PlayerStartData == null) return;
                if (victim.PlayerTransform == null || killer.PlayerTransform == null) return;
                var vp = victim.PlayerTransform.position;
                float dist = a.Distance > 0f ? a.Distance : UnityEngine.Vector3.Distance(killer.PlayerTransform.position, vp);
                if (dist < Instance.ficShooterMin.Value) return;
                var mgr = ClientComponentReferenceManager.ClientInstance.clientRoundPlayerManager;
                var faction = killer.PlayerStartData.Faction;
                float range = Instance.ficMeleeRange.Value;
                string mate = null;
                float best = range;
                foreach (RoundPlayer rp in mgr.roundPlayersList.Cast<RoundPlayer>().Concat(new RoundPlayer[] { mgr.LocalPlayer }))
                {
                    if (rp == null || rp == killer || rp == victim || rp.PlayerBase == null || !rp.PlayerBase.SpawnedAndAlive || rp.PlayerStartData == null || rp.PlayerStartData.Faction != faction || rp.PlayerTransform == null) continue;
                    float d = UnityEngine.Vector3.Distance(rp.PlayerTransform.position, vp);
                    if (d <= best) { best = d; mate = PName(rp); }
                }
                if (mate == null) return;
                string who = PName(killer);
                int c; ficCount.TryGetValue(who, out c);
                ficCount[who] = c + 1;
                killLogTag = " <color=#ff4a3d><b>[FIC?]</b></color>";
                if (Instance.ficAlert.Value) AddAlert("<color=#ff4a3d><b>FIC?</b></color> " + who + " shot " + PName(victim) + " at " + dist.ToString("0") + " m, " + mate + " was " + best.ToString("0.0") + " m from them (" + (c + 1) + " this round)");
            }
            catch (System.Exception e) { Instance.Logger.LogWarning("fic: " + e.Message); }
        }

        // ---------------------------------------------------------------- teamkills

        // Listed player slots: the players with the most teamkills and possible FIC, worst first.
        const int ListSlots = 10;
        /// <summary>
        /// Ranked name list cached for 0.2 s, since every slot's label and enable test calls
        /// ListNow.
        /// </summary>
        static List<Listed> listCache;
        static float listAt = -1f;
        struct Listed { public string Name; public int Tk; public int Fic; }
        /// <summary>
        /// Only flipped to raise a change event on the slot entry; the value itself means nothing.
        /// </summary>
        enum Flip { A, B }

        /// <summary>
        /// Player whose row TickOpenRow expands once unscaled time reaches openAt; -1 means none
        /// pending.
        /// </summary>
        static int openId = -1;
        static float openAt;
        /// <summary>
        /// Field accessor for the players panel's private map from players to their UI rows, used
        /// to expand one row.
        /// </summary>
        static readonly AccessTools.FieldRef<UIRoundPlayersControlPanel, Dictionary<ClientRoundPlayer, UIRoundPlayersControlPanelItemRow>> RowsField =
            AccessTools.FieldRefAccess<UIRoundPlayersControlPanel, Dictionary<ClientRoundPlayer, UIRoundPlayersControlPanelItemRow>>("roundPlayerItemRows");

        static List<Listed> ListNow()
        {
            if (listCache != null && Time.unscaledTime - listAt < 0.2f) return listCache;
            // Same night check as the teamkill paths, so yesterday's stored teamkills do not
            // appear.
            if ((Instance.tkStore.Value ?? "").Split('|')[0] != Today()) tks.Clear();
            // Names from both dictionaries merged case-insensitively, sorted by total, then by
            // teamkills, then by name. Example: 2 TK and 1 FIC ranks above 0 TK and 3 FIC.
            listCache = new HashSet<string>(tks.Keys.Concat(ficCount.Keys), System.StringComparer.OrdinalIgnoreCase)
                .Select(n => { int a, b; tks.TryGetValue(n, out a); ficCount.TryGetValue(n, out b); return new Listed { Name = n, Tk = a, Fic = b }; })
                .Where(x => x.Tk + x.Fic > 0).OrderByDescending(x => x.Tk + x.Fic).ThenByDescending(x => x.Tk).ThenBy(x => x.Name).ToList();
            listAt = Time.unscaledTime;
            return listCache;
        }

        static void KillLogPrefix(ref string killerName)
        {
            // Consumes the tag set by ScorePrefix or TrackTk, so it is appended to one killer name
            // only.
            if (killLogTag != null) { killerName = killerName + killLogTag; killLogTag = null; }
        }

        static string SlotName(int k) { var l = ListNow(); return k < l.Count ? l[k].Name : null; }
        static string SlotText(int k)
        {
            var l = ListNow();
            // Empty slots read "-", except slot 0, which says nothing has been recorded.
            if (k >= l.Count) return k == 0 ? "No teamkills or possible FIC yet" : "-";
            var x = l[k];
            var parts = new List<string>();
            if (x.Tk > 0) parts.Add(x.Tk + " TK tonight");
            if (x.Fic > 0) parts.Add(x.Fic + " FIC? this round");
            // "- left" marks names no longer found among the current players.
            bool here = Players().Any(p => string.Equals(p.Name, x.Name, StringComparison.OrdinalIgnoreCase));
            return (k + 1) + ". " + x.Name + "  (" + string.Join(", ", parts.ToArray()) + ")" + (here ? "" : "  - left");
        }
        static void OpenListed(int k)
        {
            string name = SlotName(k);
            if (name == null) return;
            // The first player whose name matches, ignoring case, is the one opened.
            var match = Players().Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count == 0) { Tell(name + " is not in the server any more."); return; }
            // open the players tab first, then filter the list to the player and expand their row shortly after
            try
            {
                // Switches to the round players tab; the scene check filters out prefab copies
                // that FindObjectsOfTypeAll also returns.
                foreach (var b in Resources.FindObjectsOfTypeAll<PMenuTabButton>())
                    if (b != null && b.gameObject.scene.IsValid() && b.tabType == PMenuTabType.ROUND_PLAYERS && b.toggle != null) { b.toggle.isOn = true; break; }
            }
            catch (System.Exception e) { Instance.Logger.LogWarning("players tab: " + e.Message); }
            // Filters the list by the player's numeric id, and the row is expanded 0.15 s later by
            // TickOpenRow once the list has updated.
            SetSearch(match[0].Id.ToString());
            openId = match[0].Id;
            openAt = Time.unscaledTime + 0.15f;
            Tell("Showing " + name + "'s row (use Clear the player search to see everyone again).");
        }

        static UIRoundPlayersControlPanel PlayersPanel()
        {
            foreach (var pnl in Resources.FindObjectsOfTypeAll<UIRoundPlayersControlPanel>())
                if (pnl != null && pnl.gameObject.scene.IsValid()) return pnl;
            return null;
        }

        static void SetSearch(string text)
        {
            var pnl = PlayersPanel();
            // Without a live panel the search is not set and the admin is told.
            if (pnl == null || pnl.searchFilterInputField == null) { Tell("Couldn't find the player list."); return; }
            pnl.searchFilterInputField.text = text;
        }

        static void TickOpenRow()
        {
            // Runs once per request: openId is cleared before the lookup, so a failure is not
            // retried.
            if (openId < 0 || Time.unscaledTime < openAt) return;
            int id = openId;
            openId = -1;
            try
            {
                var pnl = PlayersPanel();
                if (pnl == null) return;
                // Expands the row whose player has the stored id, then stops.
                foreach (var row in RowsField(pnl))
                    if (row.Key != null && row.Key.NetworkPlayerID == id && row.Value != null) { row.Value.SetExpandedPanelState(true); break; }
            }
            catch (System.Exception e) { Instance.Logger.LogWarning("open row: " + e.Message); }
        }

        static string PName(RoundPlayer p)
        {
            var details = p.PlayerRoundInformation != null ? p.PlayerRoundInformation.InitialDetails : null;
            if (details == null) return "Player " + p.NetworkPlayerID;
            // Same naming rule as Add: display name if set, otherwise the account name, otherwise
            // "Player <id>".
            return string.IsNullOrEmpty(details.DisplayName) ? details.Name : details.DisplayName;
        }

        // ---------------------------------------------------------------- hooks and frame loop

        void Patch()
        {
            // The plugin Guid as Harmony id keeps these patches separate from other mods' patches.
            var harmony = new Harmony(Guid);
            // AddChatEntry is looked up with an explicit parameter list so Harmony picks that
            // overload; the other two are looked up by name alone.
            TryPatch(harmony, typeof(ClientChatHandler), "AddChatEntry", new[] { typeof(int), typeof(string), typeof(TextChatEntryType), typeof(TextChatChannel), typeof(string) }, "ChatPrefix");
            TryPatch(harmony, typeof(ScoreLogUI), "DisplayScore", null, "ScorePrefix");
            TryPatch(harmony, typeof(UIAdminPlayerKillLogPanel), "AddKillLog", null, "KillLogPrefix");
        }

        void TryPatch(Harmony h, Type t, string method, Type[] args, string prefix)
        {
            try
            {
                var target = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                // The prefix is found by name on this class, so each named prefix must be a static
                // method here.
                h.Patch(target, new HarmonyMethod(typeof(EasierAdminPlugin), prefix));
            }
            catch (Exception e) { Logger.LogWarning("Could not hook " + t.Name + "." + method + " (that feature is off): " + e.Message); }
        }

        void Update()
        {
            try
            {
                // All frame work (hotkeys, sends, respawn gives) stops while not logged on.
                if (!Admin) return;
                TickOpenRow();
                // While rebinding, key presses go to Listen and no hotkey can fire.
                if (listening != null) Listen();
                else if (fHotkeys.Value && !Typing())
                {
                    // Only the first matching hotkey in list order runs per frame.
                    foreach (var h in hotkeys)
                        if (h.Key.Value.MainKey != KeyCode.None && h.Key.Value.IsDown()) { h.Run(); break; }
                }
                float now = Time.time;
                // Debounced setting sends use unscaled time, matching the due times set in Fun.
                if (pendingSet.Count > 0)
                    foreach (var key in pendingSet.Keys.ToList())
                        if (Time.unscaledTime >= pendingSet[key].Key) { Rc(pendingSet[key].Value); pendingSet.Remove(key); }
                // Walks backwards so RemoveAt does not skip the entry after a removed one.
                for (int i = scheduled.Count - 1; i >= 0; i--)
                    if (now >= scheduled[i].Key) { Rc(Split(scheduled[i].Value, ';')); scheduled.RemoveAt(i); }
                if (now >= nextPoll)
                {
                    nextPoll = now + 0.5f;
                    var alive = new HashSet<int>();
                    // Alive ids are gathered with the same bot rule as Targets.
                    foreach (var p in Players()) if (p.Alive && (includeBots.Value || !p.Bot)) alive.Add(p.Id);
                    if (keepGiving.Value)
                        foreach (var id in alive) if (!wasAlive.Contains(id)) pendingGive.Add(new KeyValuePair<float, int>(now + 1f, id));
                    // wasAlive is refreshed even with keep-giving off, so turning it on does not
                    // give to everyone already alive.
                    wasAlive.Clear();
                    foreach (var id in alive) wasAlive.Add(id);
                }
                for (int i = pendingGive.Count - 1; i >= 0; i--)
                    if (now >= pendingGive[i].Key) { Give(new[] { pendingGive[i].Value }, RespawnWeapon()); pendingGive.RemoveAt(i); }
            }
            catch (Exception e) { Logger.LogWarning("update: " + e.Message); }
        }

        void OnGUI()
        {
            if (!Admin) return;
            // Alerts draw before the team-count check, so they show with the team count off;
            // drawing errors are swallowed.
            try { DrawAlerts(); } catch { }
            if (!teamCount.Value) return;
            try
            {
                if (Time.unscaledTime >= cacheAt)
                {
                    // Counts only living players, refreshed at most every 0.5 s.
                    cache = Players().Where(p => p.Alive).ToList();
                    cacheAt = Time.unscaledTime + 0.5f;
                }
                var lines = new List<string>();
                foreach (var team in cache.GroupBy(p => p.Faction))
                {
                    lines.Add("<b>" + team.Key + ": " + team.Count() + "</b>");
                    // Classes per faction, most common first.
                    lines.Add("  " + string.Join(", ", team.GroupBy(p => p.Class).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()).ToArray()));
                    // Up to four regiment tags per faction, largest first; players without a tag
                    // are left out.
                    var regs = team.Where(p => p.Tag.Length > 0).GroupBy(p => p.Tag).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Key + " " + g.Count()).ToArray();
                    if (regs.Length > 0) lines.Add("  " + string.Join(", ", regs));
                }
                var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, wordWrap = true };
                // The box height grows by 18 pixels per line over a 20-pixel base.
                GUI.Box(new Rect(10f, 120f, 360f, 20 + 18 * lines.Count), "Team count\n" + string.Join("\n", lines.ToArray()), style);
            }
            catch { }
        }

        void DrawAlerts()
        {
            float now = Time.unscaledTime;
            // Alerts past their 25-second lifetime are removed before drawing.
            alerts.RemoveAll(al => al.Until < now);
            float width = 460f;
            // Anchored to the top-right corner, 14 pixels in from the screen edge.
            float x = Screen.width - width - 14f;
            float y = 70f;
            var style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, wordWrap = true, padding = new RectOffset(8, 8, 6, 6) };
            // An offer shows until its 30 seconds pass or a button clears it; an expired offer is
            // cleared below.
            if (offerId >= 0 && now < offerUntil)
            {
                GUI.Box(new Rect(x, y, width, 64f), offerText, style);
                float bx = x + 8f;
                // Buttons are narrower when a fourth (Warn) button has to fit.
                float bw = offerWarn ? 104 : 136;
                if (offerWarn && GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Warn"))
                {
                    int id = offerId;
                    // Cleared first so the box closes; Warn can open a new offer if the count
                    // reaches the limit.
                    offerId = -1;
                    string reason = warnReason.Value;
                    // Warn reads warnReason for the message and admin chat, so it is swapped to
                    // "Teamkilling" for this call and restored in finally.
                    try { warnReason.Value = "Teamkilling"; Warn(id); }
                    finally { warnReason.Value = reason; }
                }
                if (offerWarn) bx += bw + 6f;
                if (GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Slay"))
                {
                    Rc("serverAdmin slay " + offerId + " " + Safe(offerReason));
                    Tell("Slew " + offerName + ".");
                    offerId = -1;
                }
                bx += bw + 6f;
                if (GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Kick"))
                {
                    Rc("serverAdmin kick " + offerId + " " + Safe(offerReason));
                    AdminChat("[EA] KICKED " + offerName + ": " + offerReason);
                    Tell("Kicked " + offerName + ".");
                    offerId = -1;
                }
                bx += bw + 6f;
                if (GUI.Button(new Rect(bx, y + 32f, bw, 24f), "Dismiss")) offerId = -1;
                // The alert list is pushed below the offer box.
                y += 72f;
            }
            else if (offerId >= 0) offerId = -1;
            if (alerts.Count == 0) return;
            string text = string.Join("\n", alerts.Select(al => al.Text).ToArray());
            // The box is sized to fit the wrapped alert text at this width.
            float height = style.CalcHeight(new GUIContent(text), width);
            GUI.Box(new Rect(x, y, width, height), text, style);
        }
    }
}
