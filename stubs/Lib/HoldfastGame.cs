// Plain stand-in for the game client's classes that the plugin reads and hooks, for local runs and tests.
// It holds round players and sends nothing anywhere: the console, chat, score log and kill log print what
// they get. The three hooked methods are NoInlining so Harmony prefixes reach them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HoldfastGame
{
    /// <summary>
    /// Declares the game's enums and plain data classes with public fields and no logic; the host
    /// program builds the object graph itself, setting
    /// ClientComponentReferenceManager.ClientInstance, ClientHoldfastGameStateManager.Instance and
    /// the manager's LocalPlayer and roundPlayersList, since nothing here fills them. The players
    /// control panel keeps its rows in a dictionary keyed by player, so AddRow for a player already
    /// present replaces that row. SendChatMessagePacket writes the text first and the channel
    /// second into the stream.
    /// </summary>
    public enum FactionCountry { None, British, French, Prussian, Austrian }
    public enum PlayerClass { None, ArmyLineInfantry, Rifleman, Grenadier, Officer, Cannoneer, Cavalry }
    public enum KilledMethod { Shot, Melee, Artillery, Explosion, Horse }
    public enum TextChatEntryType { Normal, System }
    public enum TextChatChannel { All, Team, Squad, Admin }
    public enum PMenuTabType { Players, Admin, Settings }

    public enum Weapon
    {
        Unarmed, Musket_Brown_Bess, Musket_Charleville, Musket_Training, Rifle_Long_Rifle, Rifle_Baker, Carbine_Cavalry,
        Blunderbuss_Naval, Pistol_Flintlock, Pistol_Sea_Service, Axe1H_Boarding_Axe, Sword_Battle_Axe, Sword_War_Hammer,
        Sword_Tomahawk, Sword_Frying_Pan, Sword_Rum_Bottle, Sword_Peg_Leg, Sword_Sabre, Sword_Cutlass, Spontoon_Pike,
        Spontoon_Halberd, Knife_Bayonet, Frontlines_LeeEnfield_MKIII, Frontlines_LeeEnfield_MKIII_No_Bayonet,
        Frontlines_Mauser_Gewehr_98, Frontlines_M1897_Trench_Gun, Frontlines_Webley_Revolver, Frontlines_No37_MKI,
        Frontlines_MillsGrenade_MKII, Frontlines_M1882_Sabre_d_officier, Frontlines_Trench_Club, Frontlines_Trench_Knife,
        Frontlines_CentralPower_Shovel
    }

    // Every Weapon name that can be carried; Unarmed and Musket_Training are not.
    public enum WeaponType
    {
        Musket_Brown_Bess, Musket_Charleville, Rifle_Long_Rifle, Rifle_Baker, Carbine_Cavalry, Blunderbuss_Naval,
        Pistol_Flintlock, Pistol_Sea_Service, Axe1H_Boarding_Axe, Sword_Battle_Axe, Sword_War_Hammer, Sword_Tomahawk,
        Sword_Frying_Pan, Sword_Rum_Bottle, Sword_Peg_Leg, Sword_Sabre, Sword_Cutlass, Spontoon_Pike, Spontoon_Halberd,
        Knife_Bayonet, Frontlines_LeeEnfield_MKIII, Frontlines_LeeEnfield_MKIII_No_Bayonet, Frontlines_Mauser_Gewehr_98,
        Frontlines_M1897_Trench_Gun, Frontlines_Webley_Revolver, Frontlines_No37_MKI, Frontlines_MillsGrenade_MKII,
        Frontlines_M1882_Sabre_d_officier, Frontlines_Trench_Club, Frontlines_Trench_Knife, Frontlines_CentralPower_Shovel
    }

    public class PlayerInitialDetails { public string DisplayName, Name, RegimentTag; }
    public class PlayerRoundInformation { public PlayerInitialDetails InitialDetails; public bool IsCarbonPlayer; }
    public class PlayerStartData { public FactionCountry Faction; public PlayerClass ClassType; }
    public class PlayerBase { public bool SpawnedAndAlive; }

    public class RoundPlayer
    {
        public int NetworkPlayerID;
        public PlayerRoundInformation PlayerRoundInformation;
        public PlayerStartData PlayerStartData;
        public PlayerBase PlayerBase;
        public Transform PlayerTransform;
    }

    public class ClientRoundPlayer : RoundPlayer { }

    public class ClientRoundPlayerManager
    {
        public ClientRoundPlayer LocalPlayer;
        public List<ClientRoundPlayer> roundPlayersList = new List<ClientRoundPlayer>();
    }

    public class PMenuPanel
    {
        public void ManualConsoleExecute(string command) { Console.WriteLine("[console] " + command); }
    }

    public class ClientComponentReferenceManager
    {
        public static ClientComponentReferenceManager ClientInstance;
        public ClientRoundPlayerManager clientRoundPlayerManager;
        public PMenuPanel pMenuPanel;
    }

    public static class ClientRemoteConsoleAccessManager
    {
        public static bool loggedOn;
    }

    public class ClientHoldfastGameStateManager
    {
        public static ClientHoldfastGameStateManager Instance;
        public string CurrentLobbyServerName;
    }

    public class ClientChatHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddChatEntry(int playerID, string textEntry, TextChatEntryType entryType, TextChatChannel channel, string playerName)
        {
            Console.WriteLine("[chat] (" + channel + ") " + playerName + ": " + textEntry);
        }
    }

    public class ScorableAction { }

    public class PlayerKilledPlayerScorableAction : ScorableAction
    {
        public bool TeamKill;
        public KilledMethod KilledMethod;
        public float Distance;
    }

    public class ScoreLogUI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayScore(ClientRoundPlayer killer, ClientRoundPlayer victim, ScorableAction scorableAction)
        {
            Console.WriteLine("[score] player " + killer.NetworkPlayerID + " killed player " + victim.NetworkPlayerID);
        }
    }

    public class UIAdminPlayerKillLogPanel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddKillLog(string killerName, string victimName)
        {
            Console.WriteLine("[kill log] " + killerName + " killed " + victimName);
        }
    }

    public class UIRoundPlayersControlPanelItemRow
    {
        public string Name;
        public void SetExpandedPanelState(bool expanded) { Console.WriteLine("[players] row of " + Name + (expanded ? " expanded" : " folded")); }
    }

    public class UIRoundPlayersControlPanel : MonoBehaviour
    {
        private readonly Dictionary<ClientRoundPlayer, UIRoundPlayersControlPanelItemRow> roundPlayerItemRows = new Dictionary<ClientRoundPlayer, UIRoundPlayersControlPanelItemRow>();
        public TMPro.TMP_InputField searchFilterInputField = new TMPro.TMP_InputField();

        public void AddRow(ClientRoundPlayer player, string name) { roundPlayerItemRows[player] = new UIRoundPlayersControlPanelItemRow { Name = name }; }
        public void RemoveRow(ClientRoundPlayer player) { roundPlayerItemRows.Remove(player); }
    }

    public class PMenuTabButton : MonoBehaviour
    {
        public PMenuTabType tabType;
        public UnityEngine.UI.Toggle toggle = new UnityEngine.UI.Toggle();
    }

    public static class uLinkNetworkConnectionsCollection
    {
        public static uLink.NetworkView LocalNetworkView;
    }

    public static class SendChatMessagePacket
    {
        public static void WriteBitStream(uLink.BitStream stream, string text, int channel)
        {
            stream.Write(text);
            stream.Write(channel);
        }
    }
}
