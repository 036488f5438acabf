/*
 * Checks the rules the jobs rest on in two ways. Private static helpers of EasierAdminPlugin are
 * invoked by reflection, and the rest are checked by running Host scripts and matching the
 * transcript. This Setup has no bot, so "everyone" means players 2, 3 and 1. The reflected names
 * must match private members exactly, otherwise GetMethod returns null and the call fails.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace EasierAdmin.Tests
{
    /// <summary>The rules the jobs rest on, grouped by part: pure ones called directly, the rest through the host.</summary>
    public class RuleTests
    {
        private const string Setup = "me 1 Admin side=British pos=0,0,0\nplayer 2 Bob side=British tag=33rd pos=1,0,0\nplayer 3 Carl side=French pos=30,0,0\nlogin\n";

        private static object Call(string name, params object[] args)
        {
            // Only non-public static methods are searched. If two overloads share a name,
            // GetMethod throws instead of picking one.
            return typeof(EasierAdminPlugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void Weapons_KindOfTryKindAndValid()
        {
            var expected = new Dictionary<string, WeaponKind?>
            {
                {"Rifle_Long_Rifle", WeaponKind.Long_rifle}, {"Rifle_Baker", WeaponKind.Rifle}, {"Sword_Battle_Axe", WeaponKind.Axe_or_hammer},
                {"Sword_Rum_Bottle", WeaponKind.Fun_item}, {"Sword_Peg_Leg", WeaponKind.Fun_item}, {"Sword_Sabre", WeaponKind.Sword},
                {"Frontlines_LeeEnfield_MKIII_No_Bayonet", WeaponKind.WW1_rifle_no_bayonet}, {"Frontlines_LeeEnfield_MKIII", WeaponKind.WW1_rifle},
                {"Frontlines_No37_MKI", WeaponKind.WW1_smoke_grenade}, {"Frontlines_MillsGrenade_MKII", WeaponKind.WW1_grenade},
                {"Frontlines_M1882_Sabre_d_officier", WeaponKind.WW1_sword}, {"Unarmed", null}
            };
            // "Unarmed" has no kind. The no-bayonet rifle must not match the plain rifle that its
            // name starts with.
            foreach (var e in expected) Assert.Equal(e.Value, (WeaponKind?)Call("KindOf", e.Key));
            foreach (var t in new[] { "long rifle", "WW1-rifle", "Muskets", "PISTOL" })
            {
                // TryKind has an out parameter, so the arguments go in an array that reflection
                // can write back into. The inputs cover spaces, hyphens, a plural and upper case.
                var args = new object[] { t, null };
                Assert.True((bool)Call("TryKind", args), t);
            }
            Assert.False((bool)Call("TryKind", "nonsense", null));

            var o = HostRun.Run(Setup + "set Loadout 1 = frontlines_webley_revolver, , nonsense, Musket_Training\nclick Give loadout 1\nclick Take from everyone\nclick Take from everyone\n");
            // The empty entry between the commas is dropped without being reported, while the
            // unknown names are listed in order.
            Assert.Contains("Unknown weapon name(s), skipped: nonsense, Musket_Training", o);
            // The lower-case name is sent in the game's own spelling.
            Assert.Contains("[console] rc carbonPlayers pickupWeapon 2 Frontlines_Webley_Revolver ; carbonPlayers pickupWeapon 3 Frontlines_Webley_Revolver ; carbonPlayers pickupWeapon 1 Frontlines_Webley_Revolver\n", o);
            Assert.Contains("[console] rc carbonPlayers dropWeapon 2 Musket_Brown_Bess ; carbonPlayers dropWeapon 2 Musket_Charleville ; carbonPlayers dropWeapon 3 Musket_Brown_Bess", o);
            Assert.DoesNotContain("dropWeapon 2 Musket_Training", o);
        }

        [Fact]
        public void Sending_GroupsOfEightSafeTextAndMacroSplit()
        {
            // This adds the nine players P10 to P18, so with the admin, Bob and Carl there are 12
            // players.
            var players = string.Concat(Enumerable.Range(10, 9).Select(i => "player " + i + " P" + i + "\n"));
            var o = HostRun.Run(Setup + players + "click Strip everyone\nclick Strip everyone\nset Broadcast 1 = Hold; the line\nclick Broadcast 1\nset Macro 1 = ac 10 ;; broadcast go\nclick Run macro 1\nset Macro 2 = ;\nclick Run macro 2\n");
            var strip = o.Split('\n').Where(l => l.StartsWith("[console] rc carbonPlayers dropAllWeapons")).ToList();
            // Twelve strips are sent as one line of 8 and one of 4. The double click produces a
            // single strip.
            Assert.Equal(new[] { 8, 4 }, strip.Select(l => l.Split(" ; ").Length));
            Assert.Contains("[console] rc broadcast Hold, the line\n", o);
            // The doubled ";" leaves no empty step. A macro made only of ";" counts as empty.
            Assert.Contains("[console] rc ac 10 ; broadcast go\n", o);
            Assert.Contains("Macro 2 is empty.", o);
        }

        [Fact]
        public void Counts_LoadOnlyTonightsStoreAndSkipBadEntries()
        {
            var file = new ConfigFile(Path.Combine(HostRun.NewRoot(), "t.cfg"), false);
            var store = file.Bind("T", "Tonight", "");
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "Old", 1 } };
            // A store dated two days ago loads nothing, and it also clears the existing "Old"
            // entry.
            store.Value = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd") + "|Bob=2";
            Call("LoadCounts", store, d);
            Assert.Empty(d);
            // "bad" has no '=', "=3" has no name and "Al=x" has no number, so all three are
            // skipped. "A=b=4" splits at its last '=' into the name "A=b" and the count 4.
            store.Value = Call("Today") + "|Bob=2;bad;=3;Al=x;A=b=4";
            Call("LoadCounts", store, d);
            Assert.Equal(new Dictionary<string, int> { { "Bob", 2 }, { "A=b", 4 } }, d);
        }

        [Fact]
        public void Ordinal_SuffixesIncludingTeens()
        {
            var got = new[] { 1, 2, 3, 4, 11, 12, 13, 21, 22, 104, 111, 112 }.Select(n => (string)Call("Ordinal", n));
            // 11 to 13 and 111 to 112 take "th", while 21 and 22 keep "st" and "nd".
            Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "22nd", "104th", "111th", "112th" }, got);
        }

        [Fact]
        public void ChatAlerts_WholeWordsOnlyAndSharedWarningsNeverLowerACount()
        {
            var o = HostRun.Run(Setup + "chat 3 all my tkd score\nchat 3 all TK!\nchat 1 all admin here\nrow Warn 3\nrow Warn 3\n" +
                "chat 9 admin [EA] WARN 1/3 Carl (#3): old\nchat 1 admin [EA] WARN 5/3 Bob (#2): mine\nchat 9 admin [EA] WARN 2/5 Bob (#2): x\nclick Show tonight's warnings\ngui\n");
            // "tkd" does not match the whole word "tk", but "TK!" does, because the punctuation
            // ends the word.
            Assert.Contains("[chat] (All) Carl: my tkd score\n", o);
            Assert.Contains("[chat] (All) Carl: <mark=#FFCC3355><color=#FFE38F>TK!</color></mark>", o);
            // The admin's own message is not marked, although it contains an alert word.
            Assert.Contains("[chat] (All) Admin: admin here\n", o);
            Assert.Contains("[chat] (Admin) Player 9: [EA] WARN 1/3 Carl (#3): old\n", o);
            // The shared 1/3 for Carl does not lower his 2. Bob's 5/3 came from the admin's own id
            // and is ignored, and the later 2/5 sets Bob to 2. No count reaches three, so no box
            // opens.
            Assert.Contains("Warnings tonight: Carl 2, Bob 2", o);
            Assert.DoesNotContain("[box] <b>", o);
        }

        [Fact]
        public void FicFol_DistancesDecide()
        {
            var o = HostRun.Run(Setup + "player 4 Dan side=French pos=33.2,0,0\nplayer 5 Eve side=British pos=0,0,2\nplayer 6 Fay side=British pos=0,0,-2\n" +
                "kill 1 3 dist=30\nspawn 3\nplayer 4 Dan side=French pos=31,0,0\nkill 1 3 dist=3.5\nspawn 3\nkill 1 3 melee\nspawn 3\nplayer 4 Dan side=French pos=100,0,0\nmove 5 0,0,3\nmove 6 0,0,-2.6\nkill 1 3 dist=30\n");
            var rows = o.Split('\n').Where(l => l.StartsWith("[kill log]")).ToList();
            // Dan 3.2 m from Carl gives no FIC. Dan 1 m away also gives no FIC on a 3.5 m kill or
            // a melee kill. Only the last kill, with Eve 3 m and Fay 2.6 m from the admin instead
            // of 2 m each, gets FOL?.
            Assert.Equal(new[] { "[kill log] Admin killed Carl", "[kill log] Admin killed Carl", "[kill log] Admin killed Carl", "[kill log] Admin <color=#e0b13d><b>[FOL?]</b></color> killed Carl" }, rows);
        }

        [Fact]
        public void Records_SummaryAndCompactLines()
        {
            Assert.Equal("Nothing on record.", Call("Summary", null, null));
            // Counts that are all zero read as empty, whatever the sources say.
            Assert.Equal("Nothing on record.", Call("Summary", "COUNTS\ttk=0\twarn=0", "SOURCES\tadmins=2\tservers=1"));
            Assert.Equal("2 TK · 0 FIC? · 0 FOL? · 1 warns · 0 slays · 0 kicks · 0 notes   (from 1 admin on 2 servers)",
                Call("Summary", "COUNTS\ttk=2\twarn=1", "SOURCES\tadmins=1\tservers=2"));
            Assert.Equal("nothing", Call("Compact", (string)null));
            // A zero count and the unknown "bad" key are left out, and admins=3 becomes the plural
            // suffix.
            Assert.Equal("2 TK, 1 notes (from 3 admins)", Call("Compact", "COUNTS\ttk=2\tfic=0\tnote=1\tbad=x\tadmins=3"));
        }

        [Fact]
        public void SideBalance_DifferenceOnlyForTwoSidesAndTagsIgnoreCase()
        {
            var o = HostRun.Run(Setup + "player 4 Dan side=British tag=33RD class=Officer\nplayer 5 Eve side=Prussian\nplayer 6 Fay side=British dead\nset Show team count and side balance = on\ngui\n");
            // Fay is dead and left out of British: 3. Bob's and Dan's tags count as one regiment
            // under the first spelling. With a third side, Eve's, no difference line is shown.
            Assert.Contains("[box] Team count and side balance\n<b>British: 3</b>\n  ArmyLineInfantry 2, Officer 1\n  Regiments: 33rd 2\n  No regiment: 1\n<b>French: 1</b>", o);
            Assert.DoesNotContain("Difference", o);
        }

        [Fact]
        public void HotkeyListen_EscBackspaceConflictsAndModifiers()
        {
            var o = HostRun.Run(Setup + "click Strip everyone's weapons\nkey LeftShift\nkey Escape\nkey F9\nclick Strip everyone's weapons\nkey RightControl+F9\n" +
                "click Run macro 2 (All charge)\nkey LeftControl+F9\nclick Send broadcast template 1\nkey F6\nclick Run macro 1 (Go live)\nkey Backspace\nclick Show my hotkeys\n");
            // A lone modifier does not bind, and Escape ends listening with the hotkey unchanged.
            Assert.Contains("> key LeftShift\n> key Escape\n[Info   :Easier Admin] Hotkey not changed.\n", o);
            Assert.Contains("> key F9\n[console] rc set characterGodMode false", o);
            // RightControl+F9 is stored as F9 + LeftControl.
            Assert.Contains("Strip everyone's weapons = F9 + LeftControl", o);
            // Binding the same combination to macro 2 reports that it was on the strip entry.
            Assert.Contains("F9 + LeftControl was on 'Turn", o.Replace("Strip everyone's weapons", "Turn"));
            Assert.Contains("Note: F6 is also used by AdminHelper.", o);
            // Backspace clears the binding, so macro 1 drops out of the final list.
            Assert.Contains("Run macro 1 (Go live): cleared.", o);
            Assert.Contains("Hotkeys: F9 + LeftControl = Run macro 2 (All charge) | F11 = Give the chosen weapon to everyone | F6 = Send broadcast template 1\n", o);
        }

        [Fact]
        public void Presets_RoundTripKeepsSpecialCharactersAndTheWeapon()
        {
            var o = HostRun.Run(Setup + "set Loadout 3 = a|b=c\nset Weapon = Knife\nset Jump force = 2.5\nclick Save current as preset 4\nset Loadout 3 = x\nset Weapon = Musket\nset Jump force = 1\nwait 1\n" +
                "restart\nlogin\nclick Apply preset 4\nmenu\n");
            Assert.Contains("Saved preset 4 (Preset 4).", o);
            var menu = o.Substring(o.LastIndexOf("> menu"));
            // The pipe comes back as a slash, while '=' survives the save, the restart and the
            // apply.
            Assert.Contains("   Loadout 3: \"a/b=c\"", menu);
            Assert.Contains("   Weapon: Knife (", menu);
            Assert.Contains("   Jump force: 2.5 ", menu);
            // The restart lies between the save and the apply, so presets are kept on disk.
            Assert.Contains("[console] rc set characterRunSpeed 1 ; set characterJumpForce 2.5 ;", o);
        }

        [Fact]
        public void NotLoggedIn_HotkeysRecordsAndConfirmationsStayQuiet()
        {
            // This records server is a free port with nothing listening on it.
            var records = "[Records]\nServer = http://127.0.0.1:" + HostRun.FreePort() + "\n";
            var o = HostRun.Run("me 1 Admin\nplayer 2 Bob\nkey F9\nset Next note text = late\nrow Add note 2\nrow Show record 2\nwait 1\nkill 2 1 tk\nlogin\nclick Run macro 2\n", HostRun.RootWithConfig(records));
            // Before the login, F9 prints nothing at all. Record calls and note confirmations stay
            // silent too, while the kill log still prints.
            Assert.DoesNotContain("> key F9\n[", o);
            Assert.DoesNotContain("records server", o);
            Assert.DoesNotContain("privateMessage 1 Note added", o);
            Assert.Contains("[kill log] Bob killed Admin", o);
            Assert.Contains("[console] rc ac 30\n", o);
        }
    }
}
