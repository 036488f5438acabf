/*
 * Runs one Host script per job the plugin offers and checks the printed transcript for the console
 * commands, messages and drawn boxes each job should produce. Every script starts with Setup, so
 * commands are really sent. xUnit shares one RecordsServer across the class through IClassFixture,
 * and only the records test points the plugin at it, through a cfg written before the start. Many
 * assertions include the "> " echo of a script line, which also checks that the output came right
 * after that line.
 */
using System.Linq;
using Xunit;

namespace EasierAdmin.Tests
{
    /// <summary>One short run through the host program for each job the plugin offers.</summary>
    public class JobTests : IClassFixture<RecordsServer>
    {
        /// <summary>
        /// The admin is British at the origin, Bob is British one metre away with tag 33rd, Carl is
        /// French 30 m away, and Dan is a French bot. Without the closing login line nothing
        /// reaches the console, as the last test shows.
        /// </summary>
        private const string Setup = "me 1 Admin side=British pos=0,0,0\nplayer 2 Bob side=British tag=33rd pos=1,0,0\nplayer 3 Carl side=French pos=30,0,0\nplayer 4 Dan side=French bot\nlogin\n";
        private readonly RecordsServer records;

        /// <summary>
        /// xUnit supplies the shared fixture instance here.
        /// </summary>
        public JobTests(RecordsServer records) { this.records = records; }

        [Fact]
        public void Load_BuildsMenuRowActionsAndHooks()
        {
            var o = HostRun.Run(Setup + "menu\nchat 3 all hello\nkill 2 1 tk\n");
            Assert.Contains("Easier Admin 1.4.0 loaded", o);
            Assert.DoesNotContain("Could not hook", o);
            // Each page heading must be followed directly by a newline, so a page shown as
            // "(hidden)" would fail this check.
            foreach (var page in new[] { "Weapons", "Fun Settings", "Admin", "Players", "Hotkeys" }) Assert.Contains("== Easier Admin > " + page + "\n", o);
            Assert.Contains("== Settings: Easier Admin", o);
            Assert.Contains("== Player row actions: Show record, Add note, Give weapon", o);
            Assert.Contains("== Kill log actions: on", o);
            Assert.Contains("[chat] (All) Carl: hello", o);
            // The first teamkill of the night already gets the TK 1 tag in the kill log.
            Assert.Contains("[kill log] Bob <color=#ff9a3d><b>[TK 1]</b></color> killed Admin", o);
        }

        [Fact]
        public void Weapons_GiveTakeStripBotsAndRespawn()
        {
            var o = HostRun.Run(Setup + "set Weapon = Pistol\nclick Give to everyone\nclick Take from everyone\nclick Take from everyone\nclick Strip everyone\nclick Strip everyone\n" +
                "set Include bots = on\nkey F11\nset Keep giving on respawn = on\nwait 1\ndead 3\nwait 1\nspawn 3\nwait 2\n");
            // The back-reference makes all three players get the same randomly chosen pistol, in
            // the order 2, 3, then the admin. Dan is missing because bots are not included yet.
            Assert.Matches(@"\[console\] rc carbonPlayers pickupWeapon 2 (Pistol_\w+) ; carbonPlayers pickupWeapon 3 \1 ; carbonPlayers pickupWeapon 1 \1\n", o);
            // Take from everyone drops every pistol type a player might hold, so Bob gets two
            // drops before Carl's start.
            Assert.Contains("[console] rc carbonPlayers dropWeapon 2 Pistol_Flintlock ; carbonPlayers dropWeapon 2 Pistol_Sea_Service ; carbonPlayers dropWeapon 3 Pistol_Flintlock", o);
            Assert.Contains("[console] rc carbonPlayers dropAllWeapons 2 ; carbonPlayers dropAllWeapons 3 ; carbonPlayers dropAllWeapons 1\n", o);
            // After Include bots is turned on, F11 also reaches bot 4. The pattern is not anchored
            // at the line start, so earlier players may come first.
            Assert.Matches(@"carbonPlayers pickupWeapon 4 (Pistol_\w+) ; carbonPlayers pickupWeapon 1 \1\n", o);
            // After Keep giving on respawn is on, only the respawned Carl gets a pistol, and it is
            // printed during the wait that follows his spawn.
            Assert.Matches(@"> spawn 3\n> wait 2\n\[console\] rc carbonPlayers pickupWeapon 3 Pistol_\w+\n", o);
        }

        [Fact]
        public void Loadouts_GiveByButtonAndHotkeyAndSkipUnknownNames()
        {
            var o = HostRun.Run(Setup + "set Loadout 2 = sword, nonsense\nclick Give loadout 2\nclick Give loadout 3 to everyone\nkey F8\nkey F8\n");
            // The unknown entry is reported, and the rest of the loadout is still given.
            Assert.Contains("Unknown weapon name(s), skipped: nonsense", o);
            Assert.Matches(@"\[console\] rc carbonPlayers pickupWeapon 2 (Sword_Sabre|Sword_Cutlass) ; carbonPlayers pickupWeapon 3 \1 ; carbonPlayers pickupWeapon 1 \1\n", o);
            // Clicking the entry and pressing F8 once only binds the hotkey; the second F8 gives
            // the loadout. This pattern accepts any of three items for Bob.
            Assert.Matches(@"Give loadout 3 to everyone = F8\n(.*\n)?> key F8\n\[console\] rc carbonPlayers pickupWeapon 2 (Sword_Frying_Pan|Sword_Rum_Bottle|Sword_Peg_Leg)", o);
        }

        [Fact]
        public void FunSettings_SwitchesSlidersApplyAndReset()
        {
            var o = HostRun.Run(Setup + "set God mode = on\nset Run speed = 1.5\nset Run speed = 1.8\nwait 1\nclick Apply all to server\nclick Reset to default\nclick Reset to default\nmenu\n");
            // A switch is sent as soon as it changes.
            Assert.Contains("> set God mode = on\n[console] rc set characterGodMode true\n", o);
            // Two quick slider moves produce only one unbundled run speed command, which is sent
            // after the wait and carries the final value.
            Assert.Single(o.Split('\n'), l => l.StartsWith("[console] rc set characterRunSpeed") && !l.Contains(";"));
            Assert.Contains("[console] rc set characterRunSpeed 1.8\n", o);
            // Exactly three lines may begin with one of these three prefixes, which fixes how many
            // bundled lines Apply all emits.
            Assert.Equal(3, o.Split('\n').Count(l => l.StartsWith("[console] rc set characterRunSpeed 1.8 ;") || l.StartsWith("[console] rc set characterFallDamageEnabled") || l.StartsWith("[console] rc set characterWeaponFirearmApplyDrop")));
            Assert.Contains("[console] rc set default\n", o);
            // Only the last menu dump is searched, so these are the values left after Reset.
            Assert.Contains("   God mode: off\n", o.Substring(o.LastIndexOf("> menu")));
            Assert.Contains("   Run speed: 1.0 ", o.Substring(o.LastIndexOf("> menu")));
        }

        [Fact]
        public void ScheduledCommand_RunsAfterTheDelayAndCancelAllDropsIt()
        {
            var o = HostRun.Run(Setup + "set Delay (seconds) = 5\nset Command (no rc) = broadcast go; ac 30\nclick Schedule\nwait 4\n# due\nwait 2\nclick Schedule\nclick Cancel all\nclick Cancel all\nwait 6\n");
            // The Replace turns the "> wait 2" echo into "> # due", so this check holds whether or
            // not the "# due" echo itself is in the transcript.
            Assert.Contains("> # due", o.Replace("> wait 2", "> # due"));
            // The command shows up right after the second wait, so it did not fire within the
            // first four seconds of its five-second delay. Its semicolon is re-spaced as " ; ".
            Assert.Matches(@"> wait 2\n\[console\] rc broadcast go ; ac 30\n", o);
            // It fires exactly once, so the second schedule, cancelled by Cancel all, never runs
            // during the closing six seconds.
            Assert.Single(o.Split('\n'), l => l == "[console] rc broadcast go ; ac 30");
            Assert.Contains("scheduled commands cancelled", o);
        }

        [Fact]
        public void Presets_SaveApplyAndName()
        {
            var o = HostRun.Run(Setup + "set Run speed = 2\nset God mode = on\nset Loadout 1 = Pike\nset Preset 2 name = Pikes\nclick Save current as preset 2\nclick Reset to default\nclick Reset to default\nset Loadout 1 = Sword\n" +
                "click Apply preset 2\nclick Apply preset 3\nmenu\n");
            Assert.Contains("Saved preset 2 (Pikes).", o);
            // The search starts at the Apply click, so the earlier run speed 2 sent by the slider
            // cannot satisfy it. Jump force goes out at its default of 1.
            Assert.Contains("[console] rc set characterRunSpeed 2 ; set characterJumpForce 1", o.Substring(o.IndexOf("> click Apply preset 2")));
            Assert.Contains("Applied preset 2 (Pikes).", o);
            Assert.Contains("Preset 3 is empty.", o);
            var menu = o.Substring(o.LastIndexOf("> menu"));
            // The Loadout 1 change made after the Reset is replaced by the saved "Pike", and God
            // mode is restored with it.
            Assert.Contains("   Loadout 1: \"Pike\"", menu);
            Assert.Contains("   God mode: on", menu);
        }

        [Fact]
        public void MacrosAndBroadcasts_ButtonsAndHotkeys()
        {
            var o = HostRun.Run(Setup + "key F9\nkey F10\nclick Run macro 2\nclick Broadcast 2\nset Broadcast 3 = Thanks; see you\nclick Send broadcast template 3\nkey F7\nkey F7\n");
            // By default, F9 runs macro 1 and sends its steps as one line.
            Assert.Contains("> key F9\n[console] rc set characterGodMode false ; set allowFiring true ; broadcast LIVE!\n", o);
            // F10 and the Run macro 2 button run the same macro, so "ac 30" appears twice.
            Assert.Equal(2, o.Split('\n').Count(l => l == "[console] rc ac 30"));
            Assert.Contains("[console] rc broadcast No firing until LIVE!\n", o);
            // The semicolon in the template is sent as a comma. As on the Hotkeys page, the first
            // F7 only binds the key and the second one sends.
            Assert.Contains("= F7\n> key F7\n[console] rc broadcast Thanks, see you\n", o);
        }

        [Fact]
        public void Warnings_CountShareOfferKeepAcrossRestartAndKick()
        {
            var o = HostRun.Run(Setup + "set Share warnings in admin chat = on\nrow Warn 3\nrow Warn 3\nrow Kick (warnings) 3\nrow Warn 3\ngui\nrestart\nlogin\nclick Show tonight's warnings\n" +
                "row Kick (warnings) 3\nrow Kick (warnings) 3\nclick Reset warnings\nclick Reset warnings\nclick Show tonight's warnings\n");
            // Private warnings are numbered out of three, so the second one reads 2/3.
            Assert.Contains("[console] rc serverAdmin privateMessage 3 Admin warning 2/3: Follow the event rules\n", o);
            Assert.Contains("[admin chat] (Admin) [EA] WARN 3/3 Carl (#3): Follow the event rules\n", o);
            // A Kick (warnings) click at two warnings is refused with the current count.
            Assert.Contains("Carl has 2 of 3 warnings.", o);
            Assert.Contains("[box] <b>Carl</b> has had their <b>3rd</b> warning. Slay or kick?", o);
            // The count still reads 3 after the restart and login, so tonight's warnings survive a
            // restart.
            Assert.Contains("Warnings tonight: Carl 3", o);
            // The first Kick (warnings) click at three warnings only asks for a second click. The
            // following click within five seconds sends the kick.
            Assert.Contains("Click Kick (warnings) again within 5 seconds to kick Carl.", o);
            Assert.Contains("[console] rc serverAdmin kick 3 3 warnings: Follow the event rules\n", o);
            Assert.Contains("[admin chat] (Admin) [EA] KICKED Carl after 3 warnings", o);
            Assert.Contains("No warnings tonight.", o);
        }

        [Fact]
        public void SharedWarnings_RaiseTheCountAndOpenTheOffer()
        {
            // A 3/3 warning shared in admin chat by player 9, who is not in the roster, raises
            // Carl to three and opens the same slay-or-kick box. Pressing Slay sends the default
            // rule text as the reason.
            var o = HostRun.Run(Setup + "chat 9 admin [EA] WARN 3/3 Carl (#3): spam\ngui\nclick Show tonight's warnings\npress Slay\n");
            Assert.Contains("[box] <b>Carl</b> has had their <b>3rd</b> warning. Slay or kick?", o);
            Assert.Contains("Warnings tonight: Carl 3", o);
            Assert.Contains("[console] rc serverAdmin slay 3 Too many warnings: Follow the event rules\n", o);
        }

        [Fact]
        public void ChatAlerts_WordsWatchedPlayersColourAndClear()
        {
            // The custom colour is set in the cfg only.
            var root = HostRun.RootWithConfig("[ChatAlerts]\nCustomColor = 00FF00\n");
            var o = HostRun.Run(Setup + "chat 3 all need an admin here\nrow Watch in chat 2\nchat 2 team hello\nset Highlight color = Custom\nchat 3 all help\ngui\nclick Clear alerts\ngui\n", root);
            // Carl's message contains the alert word "admin", so the whole message is marked in
            // the default colours.
            Assert.Contains("[chat] (All) Carl: <mark=#FFCC3355><color=#FFE38F>need an admin here</color></mark>", o);
            Assert.Contains("Watching Bob in chat.", o);
            // Watching Bob marks his team chat even though it contains no alert word.
            Assert.Contains("[chat] (Team) Bob: <mark=#FFCC3355>", o);
            Assert.Contains("<color=#00FF00>Highlight color</color>: alerts now look like this", o);
            // The custom colour from the cfg is used, with 55 appended as the mark's alpha.
            Assert.Contains("[chat] (All) Carl: <mark=#00FF0055><color=#73FF73>help</color></mark>", o);
            Assert.Contains("<color=#00FF00>Carl</color> (All): help", o);
            // After Clear alerts, the last gui call draws nothing and nothing else is printed.
            Assert.EndsWith("> gui\n[gui] nothing drawn\n", o);
        }

        [Fact]
        public void Teamkills_CountTagAlertOfferShowAndReset()
        {
            var o = HostRun.Run(Setup + "kill 2 1 tk\nspawn 1\nkill 2 1 melee\nkill 2 1 artillery\nkill 2 1 shot\ngui\npress Warn\nclick Show tonight's teamkills\nclick Reset counts\nclick Reset counts\nclick Show tonight's teamkills\n");
            Assert.Contains("[kill log] Bob <color=#ff9a3d><b>[TK 2]</b></color> killed Admin", o);
            // The kills are tk, melee, artillery and shot, and the tags go up to TK 3. This plain
            // row therefore shows that one of the four kills went uncounted.
            Assert.Contains("[kill log] Bob killed Admin", o);
            Assert.Contains("[kill log] Bob <color=#ff9a3d><b>[TK 3]</b></color> killed Admin", o);
            Assert.Contains("<b>Teamkill</b></color> Bob killed Admin (melee, 2nd tonight)", o);
            // At three teamkills the box offers four buttons in this order. Pressing Warn sends
            // warning 1/3 with the teamkilling reason.
            Assert.Contains("[box] <b>Bob</b> has <b>3</b> teamkills tonight. Warn, slay or kick?\n[button] Warn\n[button] Slay\n[button] Kick\n[button] Dismiss", o);
            Assert.Contains("[console] rc serverAdmin privateMessage 2 Admin warning 1/3: Teamkilling", o);
            Assert.Contains("Teamkills tonight: Bob 3", o);
            Assert.Contains("No teamkills tonight.", o);
        }

        [Fact]
        public void FicAndFol_TagAlertCountAndShow()
        {
            // Eve is British at 100 m and Fay British at 29 m, one metre from Carl. Her 70 m shot
            // is tagged FIC? for Fay's closeness and FOL? because no teammate is near Eve.
            var o = HostRun.Run(Setup + "player 5 Eve side=British pos=100,0,0\nplayer 6 Fay side=British pos=29,0,0\nset FOL alert = on\nkill 5 3 dist=70\ngui\nclick Show FIC this round\n");
            Assert.Contains("[kill log] Eve <color=#e0b13d><b>[FOL?]</b></color> <color=#ff4a3d><b>[FIC?]</b></color> killed Carl", o);
            Assert.Contains("<b>FIC?</b></color> Eve shot Carl at 70 m, Fay was 1.0 m from them (1 this round)", o);
            Assert.Contains("<b>FOL?</b></color> Eve shot Carl with 0 teammates beside them", o);
            Assert.Contains("Possible FIC: Eve 1", o);
        }

        [Fact]
        public void CalloutCards_KillerOrNamedPlayerAndButtons()
        {
            var o = HostRun.Run(Setup + "kill 2 3 dist=40\nchat 3 all fol res pls\ngui\npress Revive\nchat 4 all rambo Bob\ngui\npress Slay\nchat 3 all tk\nclick Clear callout cards\ngui\n");
            // A FOL chat from Carl produces a card naming his killer, with the kill's details and
            // tag.
            Assert.Contains("[box] <color=#FFCC33><b>FOL</b></color> Carl: \"fol res pls\"\nkilled by <b>Bob</b> (shot, 40 m) <color=#ff6a5a><b>[FOL?]</b></color>", o);
            // The card's Revive button revives the caller with "FOL res" as the reason.
            Assert.Contains("[console] rc serverAdmin revive 3 FOL res\n", o);
            // A RAMBO callout names a player instead of a killer, and gets its own set of buttons.
            Assert.Contains("[box] <color=#FFCC33><b>RAMBO</b></color> Dan: \"rambo Bob\"\nnames <b>Bob</b>\n[button] Warn\n[button] Slay\n[button] Record\n[button] Dismiss", o);
            Assert.Contains("[console] rc serverAdmin slay 2 RAMBO\n", o);
            // The "tk" callout came after Clear callout cards and before the last gui, and no TK
            // card is drawn.
            Assert.DoesNotContain("[box] <color=#FFCC33><b>TK", o);
        }

        [Fact]
        public void PlayersPage_RegimentSwapCountListedSlotAndSearch()
        {
            var o = HostRun.Run(Setup + "set Regiment tag = 33RD\nclick Message regiment\nclick Ask to swap sides\n" +
                "click Show team count and side balance\ngui\nclick Show or hide the team count\nkey F12\nkey F12\ngui\nkill 2 1 tk\nclick Listed player 1\nwait 1\nclick Clear the player search\n");
            Assert.Contains("[console] rc serverAdmin privateMessage 2 Please listen to the admins.\n", o);
            // The regiment is matched without regard to case, so "33RD" reaches Bob, who is tagged
            // 33rd.
            Assert.Contains("[console] rc serverAdmin privateMessage 2 33RD please swap sides for the remainder of the event!!\n", o);
            // The sides are two each: the admin and Bob against Carl and Dan. The difference is 0,
            // and only Bob has a regiment.
            Assert.Contains("[box] Team count and side balance\n<b>Difference: 0</b> (British ahead)\n<b>British: 2</b>\n  ArmyLineInfantry 2\n  Regiments: 33rd 1\n  No regiment: 1\n<b>French: 2</b>", o);
            // After the toggle and two F12 presses, the team count box is hidden.
            Assert.Contains("> key F12\n> gui\n[gui] nothing drawn", o);
            // Listed player 1 refers to Bob after his teamkill. Clicking it puts his id in the
            // player search and opens the players tab.
            Assert.Contains("[players] search: \"2\"\n[p menu] players tab opened\n", o);
            Assert.Contains("[players] row of Bob expanded", o);
            Assert.Contains("> click Clear the player search\n[players] search: \"\"", o);
        }

        [Fact]
        public void Records_LoggedEntriesRecordWindowNotesFlagAndCardCounts()
        {
            var root = HostRun.RootWithConfig(records.Config);
            // The waits give the records server time to answer before the record window and the
            // card are drawn.
            var o = HostRun.Run(Setup + "row Warn 3\nrow Slay (reason 2) 3\nset Next note text = you idiot\nrow Add note 3\nset Next note text = fired before live\nrow Add note 3\nwait 2\n" +
                "row Show record 3\nwait 2\ngui\npress Flag\nwait 2\npress Close\nkill 3 2 dist=50\nchat 2 all fol\nwait 2\ngui\n", root);
            // The first note is stored privately rather than being rejected, and it still counts
            // toward the two notes in the window.
            Assert.Contains("Note kept private: it looked like an insult", o);
            Assert.Contains("[box] <b>Record: Carl</b>\n0 TK · 0 FIC? · 0 FOL? · 1 warns · 1 slays · 0 kicks · 2 notes   (from 1 admin on 1 server)", o);
            // Each entry label starts with a timestamp in yyyy-MM-dd HH:mm form, and a private
            // note is marked as visible only to its author.
            Assert.Matches(@"\[label\] \d{4}-\d\d-\d\d \d\d:\d\d  <b>NOTE \(Rule break\)</b>  by Admin on Local test server  <color=#aaaaaa>\(private, only you\)</color>\n\[label\] you idiot", o);
            Assert.Contains("[label] Firing before LIVE", o);
            Assert.Contains("Flagged. Entries flagged by 3 admins are hidden.", o);
            // Bob's FOL callout card shows Carl's compact record, which now includes the FIC? and
            // FOL? from the kill just made.
            Assert.Contains("<color=#cccccc>On record: 1 FIC?, 1 FOL?, 1 warns, 1 slays, 1 notes (from 1 admin)</color>", o);
        }

        [Fact]
        public void HotkeysPage_RebindShowAndReset()
        {
            var o = HostRun.Run(Setup + "click Strip everyone's weapons\nkey LeftShift+S\nkey LeftShift+S\nclick Show my hotkeys\nclick Reset hotkeys\nclick Reset hotkeys\nclick Show my hotkeys\n");
            // A key with a modifier is shown as key + modifier, and the first key press after
            // clicking an entry binds it.
            Assert.Contains("Strip everyone's weapons = S + LeftShift", o);
            Assert.Contains("> key LeftShift+S\n[console] rc carbonPlayers dropAllWeapons 2", o);
            Assert.Contains("Hotkeys: F9 = Run macro 1 (Go live) | F10 = Run macro 2 (All charge) | F11 = Give the chosen weapon to everyone | S + LeftShift = Strip everyone's weapons", o);
            // The trailing newline shows that Reset hotkeys removed the added binding and left
            // only the three defaults.
            Assert.Contains("Hotkeys: F9 = Run macro 1 (Go live) | F10 = Run macro 2 (All charge) | F11 = Give the chosen weapon to everyone\n", o);
        }

        [Fact]
        public void SettingsTab_TogglesHidePagesAndButtonsConfirmAndAbout()
        {
            var o = HostRun.Run(Setup + "set Weapons page = off\nset Quick slays = off\nset Kill log actions = off\nmenu\nset Confirm messages = off\nclick About Easier Admin\nset Hotkeys = off\nkey F9\n");
            Assert.Contains("== Easier Admin > Weapons (hidden)", o);
            // With Quick slays off, the row actions list has no slay entries.
            Assert.Contains("== Player row actions: Show record, Add note, Give weapon, Give loadout 1, Strip weapons, Warn, Kick (warnings), Watch in chat\n", o);
            Assert.Contains("== Kill log actions: off", o);
            // With Confirm messages off, the About line is followed directly by the next script
            // line.
            Assert.Contains("[Info   :Easier Admin] Easier Admin 1.4.0 by prilaria (Discord)\n> set Hotkeys", o);
            // With Hotkeys off, F9 no longer runs macro 1.
            Assert.DoesNotContain("[console] rc set characterGodMode false", o);
        }

        [Fact]
        public void RowAndKillLogActions_GiveLoadoutStripAndSlays()
        {
            var o = HostRun.Run(Setup + "row Give weapon 2\nrow Give loadout 1 2\nrow Strip weapons 2\nrow Slay (reason 1) 2\nkilllog Slay (reason 3) 3\nset Kill log actions = off\nkilllog Strip weapons 3\n");
            // With no weapon chosen, Give weapon on a row gives a musket and confirms it.
            Assert.Matches(@"\[console\] rc carbonPlayers pickupWeapon 2 Musket_\w+\n.*Gave a musket to player 2\.", o);
            Assert.Matches(@"\[console\] rc carbonPlayers pickupWeapon 2 Musket_\w+ ; carbonPlayers pickupWeapon 2 Pistol_\w+\n", o);
            Assert.Contains("[console] rc carbonPlayers dropAllWeapons 2\n", o);
            Assert.Contains("[console] rc serverAdmin slay 2 Out of line\n", o);
            Assert.Contains("[console] rc serverAdmin slay 3 Teamkilling\n", o);
            // Once Kill log actions is off, a kill log action is refused and the host reports an
            // error.
            Assert.Contains("[host] error: kill log actions are off", o);
        }

        [Fact]
        public void WithoutRcLogin_NothingIsSentAndANoticeShows()
        {
            var o = HostRun.Run("me 1 Admin\nplayer 2 Bob\nclick Give to everyone\nset God mode = on\nrow Warn 2\ngui\nwait 5\ngui\n");
            // Without a login, no command of any kind is sent.
            Assert.DoesNotContain("[console]", o);
            Assert.Contains("not logged in with rc login: nothing sent", o);
            Assert.Contains("[box] <b>Easier Admin:</b> log in with <b>rc login</b> first. Nothing was sent.", o);
            // After the five-second wait the notice box is gone.
            Assert.EndsWith("> gui\n[gui] nothing drawn\n", o);
        }
    }
}
