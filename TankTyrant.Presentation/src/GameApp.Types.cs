/*
 * Holds the nested types, lookup tables and small callback handlers that the rest of GameApp draws
 * on. The device-link callbacks MagicCode, Upgraded, Devices and SignedOut receive server answers
 * and write them into GameApp fields such as _linkShown, _linkMessage, _devicesCount and
 * _devicesMessage. SuspendedMatch saves, loads and deletes a single JSON file in the persistent
 * data folder and skips all file work while ProfileStore.Throwaway is set. BattleSteps, MiniSteps
 * and TourSteps list lessons in order, and BattleTutorial records what the local player did by
 * listening to a MatchController's events. The many small Scope and Panel classes each carry the
 * app plus a few layout values or keys, so their methods can be handed to GameServer calls as
 * callbacks or to drawing code as helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TankTyrant.Sim.Match;
using TankTyrant.Meta;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        private enum Screen
        {
            Splash, CreateCharacter, MainMenu, Settings, Hub, Battle, Garage, Shop, Medals, Ranks, Planner, History, Clan, Playing, Result, Guide, Leaderboard
        }

        /// <summary>
        /// The kind of event a BattleSteps entry waits on. BattleTutorial.Attach sets flags such as
        /// Fired, OtherShotFired, TurnPassed and ItemUsed for the event kinds it sees.
        /// </summary>
        private enum Wait { Next, Aim, Fire, Landed, Drive, OtherShot, Item }

        private static readonly string[] Makers = { "Prinomex" };

        /// <summary>
        /// A link code from the server, shown as "1234-5678", or null when it
        /// could not be made.
        /// </summary>
        private void MagicCode(string code, int minutes, string error)
        {
            // _linkBusy is cleared whatever the outcome, whether a code or an error came back.
            _linkBusy = false;
            // Substring(0, 4) needs a code of at least four characters, and everything after the
            // fourth character follows the dash. A null code leaves nothing to show.
            _linkShown = code == null ? null : code.Substring(0, 4) + "-" + code.Substring(4);
            // The expiry is set even when no code came back. It is measured on unscaled time, so
            // it is not affected by the game's time scale. For example, minutes = 10 at time 5
            // gives an expiry of 605.
            _linkUntil = Time.unscaledTime + minutes * 60f;
            // An "offline" error gets its own text. Any other failure, including a null error
            // alongside a null code, uses the general devices error. Both are passed through Bad,
            // and a success leaves no message.
            _linkMessage = code == null
                ? Bad(GameText.Get(error == "offline" ? "transfer.offline" : "settings.devices_error"))
                : null;
            // -100 lies before any unscaled time, and it is set on success and failure alike.
            _devicesAskedAt = -100f;
        }

        /// <summary>The answer to entering another device's link code.</summary>
        private void Upgraded(string error)
        {
            _linkBusy = false;
            // _linkConfirm is cleared on both outcomes. _linkTyped and _linkShown are cleared only
            // on success.
            _linkConfirm = false;
            // A null error means the other device's code was accepted. On failure, "offline" gets
            // its own text and every other error is shown as an unknown link.
            if (error == null) { _linkTyped = _linkShown = null; _linkMessage = null; }
            else _linkMessage = Bad(GameText.Get(error == "offline" ? "transfer.offline" : "link.unknown"));
        }

        /// <summary>How many devices besides this one are linked.</summary>
        private void Devices(List<GameServer.LinkedDevice> list, string error)
        {
            // On failure the list is null and the earlier _devicesCount stays as it was. The error
            // text is not shown by this callback.
            _devicesBusy = false;
            // Only entries whose current flag is false are counted, so this device is left out.
            // For example, three linked devices including this one give 2.
            if (list != null) _devicesCount = list.Count(d => !d.current);
        }

        /// <summary>The answer to signing out the other devices.</summary>
        private void SignedOut(int removed, string error, bool primaryKept)
        {
            // removed is not read here. Any non-null error replaces both success texts with the
            // error text through Bad.
            _linkBusy = false;
            // primaryKept chooses between the two success messages.
            _devicesMessage = error != null
                ? Bad(GameText.Get("settings.devices_error"))
                : GameText.Get(primaryKept ? "settings.devices_signed_out_first_kept" : "settings.devices_signed_out");
            // Set on both outcomes, as in MagicCode.
            _devicesAskedAt = -100f;
        }

        /// <summary>
        /// The state of an unfinished match, written to and read back from one JSON file.
        /// JsonUtility writes the public fields by name, so renaming a field loses that value from
        /// files already saved.
        /// </summary>
        [Serializable]
        private sealed class SuspendedMatch
        {
            public string pilot;
            public string gameVersion;
            public long savedAt;
            public bool online;
            public string match;
            public int tick;
            public string ticketJson;

            public int teamSize;
            public int difficulty;
            public bool starter;
            public string mapChoice;

            public int damageTaken;
            public bool gaveInput;
            /// <summary>
            /// Both lists start empty on a newly created object, so code that adds titles or feats
            /// needs no null check first.
            /// </summary>
            public List<string> titles = new();
            public List<string> feats = new();

            /// <summary>
            /// Worked out on each access from a fixed file name, so only one match is kept at a
            /// time and each Save overwrites the last.
            /// </summary>
            private static string FilePath =>
                Path.Combine(UnityEngine.Application.persistentDataPath, "suspended-match.json");

            public void Save()
            {
                // In Throwaway mode nothing is written, read or deleted, and Load reports that no
                // match is saved.
                if (ProfileStore.Throwaway) return;
                // Any write failure is swallowed, so the caller gets no sign that the save did not
                // happen.
                try { File.WriteAllText(FilePath, UnityEngine.JsonUtility.ToJson(this)); }
                catch (Exception) { }
            }

            public static SuspendedMatch Load()
            {
                if (ProfileStore.Throwaway) return null;
                try
                {
                    // A missing file and a failed read or parse both give null, so callers cannot
                    // tell them apart.
                    return File.Exists(FilePath)
                        ? UnityEngine.JsonUtility.FromJson<SuspendedMatch>(File.ReadAllText(FilePath))
                        : null;
                }
                catch (Exception) { return null; }
            }

            public static void Delete()
            {
                if (ProfileStore.Throwaway) return;
                // The existence check comes first, and any failure during deletion is ignored as
                // it is in Save.
                try { if (File.Exists(FilePath)) File.Delete(FilePath); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A wrapper whose single field lets JsonUtility read a JSON object that holds a
        /// TargetPractice.Layout under the key "training".
        /// </summary>
        [Serializable]
        private sealed class TpMapInfo { public TankTyrant.Meta.TargetPractice.Layout training; }

        /// <summary>
        /// One battle lesson. MyTurn is set only on the aim, fire, drive and shots entries of
        /// BattleSteps, and Mark is either null or an element key such as "battle.turnbar".
        /// </summary>
        private sealed class TutorialStep
        {
            public string Key;
            public Wait Wait;
            public bool MyTurn;
            public string Mark;
        }

        /// <summary>
        /// Counter starts at -1 and NoticeAt at -10f. The other fields start at their zero
        /// defaults.
        /// </summary>
        private sealed class TpSession
        {
            public int Reported;
            public float ReportedAt;
            public bool DailyCap;
            public bool CreditsCap;
            public bool Waiting;
            public string Notice;
            public int Shown;
            public int Counter = -1;
            public float NoticeAt = -10f;
        }

        /// <summary>The battle lessons, in order.</summary>
        private static readonly TutorialStep[] BattleSteps =
        {
            new() { Key = "aim",     Wait = Wait.Aim,      MyTurn = true },
            new() { Key = "wind",    Wait = Wait.Next,     Mark = "battle.wind" },
            new() { Key = "fire",    Wait = Wait.Fire,     MyTurn = true },
            new() { Key = "hit",     Wait = Wait.Landed },
            new() { Key = "hp",      Wait = Wait.Next },
            new() { Key = "delay",   Wait = Wait.Next,     Mark = "battle.turnbar" },
            new() { Key = "timer",   Wait = Wait.Next,     Mark = "battle.turnbar" },
            new() { Key = "drive",   Wait = Wait.Drive,    MyTurn = true, Mark = "battle.actions" },
            new() { Key = "shots",   Wait = Wait.OtherShot, MyTurn = true, Mark = "battle.actions" },
            new() { Key = "heal",    Wait = Wait.Next,     Mark = "battle.actions" },
            new() { Key = "dangers", Wait = Wait.Next },
            new() { Key = "tess",    Wait = Wait.Next },
        };

        /// <summary>The short lessons: a key and the element to point at.</summary>
        private static readonly (string key, string mark)[] MiniSteps =
        {
            ("aim", null),
            ("delay", "battle.turnbar"),
            ("practice", "battle.practice"),
            ("wind", "battle.wind"),
        };

        /// <summary>The guided visit. Each step is the screen, the paragraph
        /// and the element to point at.</summary>
        private static readonly (string recipe, string paragraph, string mark)[] TourSteps =
        {
            ("hub", "overview", "hub.battle"),
            ("hub", "daily", "hub.daily"),
            ("hub", "social", "hub.social"),
            ("garage", "garage", "garage.slots"),
            ("garage", "modes", "garage.slots"),
            ("garage", "tree", "garage.tabs"),
            ("shop", "shop", "shop.tabs"),
            ("medals", "insignia", "medals.list"),
            ("ranks", "ranks", "ranks.columns"),
            ("leaderboard", "leaderboard", "board.list"),
            ("what", "help", "help.topics"),
            ("hub", "done", null),
        };

        /// <summary>
        /// The flags start false, and only the handler added in Attach sets them. Nothing in this
        /// type sets them back to false.
        /// </summary>
        private sealed class BattleTutorial
        {
            public int Step;
            public MatchController Controller;
            public bool Fired;
            public bool OtherShotFired;
            public bool TurnPassed;
            public bool ItemUsed;
            public int AimAtStart = -1;

            /// <summary>
            /// Each call stores the controller and adds another SimEvent handler, and no code here
            /// removes it. Attaching twice to one controller therefore adds a second handler.
            /// </summary>
            public void Attach(MatchController c)
            {
                Controller = c;
                c.SimEvent += (MatchEvent e) =>
                {
                    // Only launches by the local tank count. Shots fired by other tanks are
                    // ignored.
                    if (e.Kind == MatchEventKind.Fired && e.Tank == c.LocalTankIndex)
                    {
                        Fired = true;
                        // LocalShot is read when the launch event fires, so it reflects the shot
                        // picked at that moment. Any shot other than Shot1 counts as the other
                        // shot.
                        if (c.LocalShot != ShotKind.Shot1) OtherShotFired = true;
                    }
                    // TurnPassed becomes true at the first turn start after any local shot. Turn
                    // starts that come before the first shot leave it false.
                    if (e.Kind == MatchEventKind.TurnStarted && Fired) TurnPassed = true;
                    // Like firing, only items used by the local tank set the flag.
                    if (e.Kind == MatchEventKind.ItemUsed && e.Tank == c.LocalTankIndex) ItemUsed = true;
                };
            }
        }

        private sealed class LocalPlayer
        {
            public string Name;
            public string TankId;
            public int Team;
        }

        /// <summary>
        /// One row of a mayhem results list. You marks the row that belongs to the local player.
        /// </summary>
        private sealed class MayhemLine
        {
            public int Place;
            public int Damage;
            public int Kills;
            public string Name;
            public string TankId;
            public bool You;
        }

        /// <summary>What a local game needs to be rebuilt from the start.</summary>
        private sealed class LocalMatchRequest
        {
            public int TeamSize;
            public int Difficulty;
            public bool Starter;
            public BattleTutorial Tutorial;
            public string ShotsMap;
            public string MapChoice;
        }

        /// <summary>
        /// Menu link entries, each a text key paired with the address that entry opens.
        /// </summary>
        private static readonly (string key, string url)[] Links =
        {
            ("menu.discord", "https://discord.gg/example-invite"),
            ("menu.website", WebsiteUrl),
        };

        private static readonly string[] TpClasses = { "starter", "bulwark", "hammer", "viper", "hawk", "rattle", "tempest", "mole", "anchor" };
        /// <summary>
        /// Eight directions in degrees, 45 apart, from 0 to 315, which covers a full circle.
        /// </summary>
        private static readonly int[] TpDirections = { 0, 45, 90, 135, 180, 225, 270, 315 };

        private static readonly int[] MayhemSizes = { 10, 25, 50, 100 };
        /// <summary>
        /// This holds the same array object as BotRoster.Skills, not a copy, so a change made
        /// through either reference shows in both. The same holds for BotShares.
        /// </summary>
        private static readonly int[] Skills = TankTyrant.Meta.BotRoster.Skills;
        private static readonly string[] SkillKeys = { "menu.easy", "menu.normal", "menu.hard" };
        private static readonly int[] BotShares = TankTyrant.Meta.BotRoster.Shares;
        private static readonly string[] ReportReasons = { "cheating", "offensive_name", "griefing", "afk", "other" };
        private static readonly string[] StreamPlatforms = { "twitch", "youtube", "kick" };
        /// <summary>
        /// Static, so the logo textures loaded for each platform are shared by all GameApp
        /// instances for the life of the program.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> PlatformLogos = new Dictionary<string, Texture2D>();
        /// <summary>Twitch's brand purple.</summary>
        public static readonly Color StreamerPurple = new Color32(145, 70, 255, 255);
        private static readonly string[] FeedbackKinds = { "bug", "idea", "other" };

        private static readonly Color StudioBackground = Color.black;
        /// <summary>
        /// Starts at -1, a value below any real count.
        /// </summary>
        private static int _mapCount = -1;

        /// <summary>
        /// A holder of delegate slots, one static field per lambda, plus a single shared Instance.
        /// The Instance methods test item keys and pick the key out of (key, count) pairs.
        /// </summary>
        [Serializable]
        private sealed class Lambdas
        {
            public static Action<string> ErrorDone1;
            public static Action<GameServer.FriendList, string> FriendsDone1;
            public static Action<string> ErrorDone2;
            public static Action<GameServer.FriendList, string> FriendsDone2;
            public static Func<GameServer.EntitlementRow, TankTyrant.Meta.Ownership.Owned> ToOwned;
            public static Func<GameServer.LinkedDevice, bool> IsOtherDevice;
            public static Func<OnlineMatch.NetPlayer, bool> NetPlayerFilter;
            public static Func<TankDefinition, bool> TankFilter1;
            public static Func<TankDefinition, string> TankText1;
            public static Func<TankDefinition, string> TankText2;
            public static Func<GameApp.LocalPlayer, bool> PlayerFilter1;
            public static Func<GameApp.LocalPlayer, bool> PlayerFilter2;
            public static Func<GameApp.LocalPlayer, bool> PlayerFilter3;
            public static Func<TankDefinition, bool> TankFilter2;
            public static Func<TankDefinition, string> TankText3;
            public static Func<PlayerSlot, bool> SlotFilter1;
            public static Func<PlayerSlot, bool> SlotFilter2;
            public static Func<PilotInfo, TankTyrant.Meta.AvatarLook> PilotLook1;
            public static Func<TankTyrant.Meta.ScoreLine, string> ScoreName;
            public static Func<TankTyrant.Meta.ScoreLine, int> ScoreValue;
            public static Func<TankDefinition, bool> TankFilter3;
            public static Func<TankDefinition, string> TankText4;
            public static Func<PilotInfo, TankTyrant.Meta.AvatarLook> PilotLook2;
            public static Func<GameApp.MayhemLine, int> MayhemKey1;
            public static Func<GameApp.MayhemLine, int> MayhemKey2;
            public static Func<GameApp.MayhemLine, bool> MayhemFilter1;
            public static Func<GameApp.MayhemLine, bool> MayhemFilter2;
            public static Func<TankDefinition, bool> TankFilter4;
            public static Func<TankDefinition, string> TankText5;
            public static Func<PilotInfo, TankTyrant.Meta.AvatarLook> PilotLook3;
            public static Func<int, GUIStyle> StyleForSize1;
            public static Func<string, bool> KeyFilter1;
            public static Predicate<string> KeyMatch1;
            public static Func<ValueTuple<string, ChestReward>, float> ChestHeight;
            public static Func<ValueTuple<StatId, int>, string> StatText;
            public static Action<OnlineHub.Msg> OnHubMessage;
            public static Action Done1;
            public static Func<PilotInfo, TankTyrant.Meta.AvatarLook> PilotLook4;
            public static Converter<FeatCount, string> FeatText1;
            public static Action<string> ErrorDone3;
            public static Action<string> ErrorDone4;
            public static Action<string> ErrorDone5;
            public static Func<ReplayFile.Player, PilotInfo> ReplayPilot;
            public static Func<ReplayFile.Player, TankTyrant.Meta.AvatarLook> ReplayLook;
            public static Func<GameServer.Friend, bool> FriendFilter1;
            public static Func<ReplayFile, ValueTuple<ReplayFile, string, bool>> ReplayEntry1;
            public static Func<ValueTuple<string, ReplayFile>, ValueTuple<ReplayFile, string, bool>> ReplayEntry2;
            public static Func<GameServer.Friend, bool> FriendFilter2;
            public static Func<GameServer.Friend, string> FriendText1;
            public static Func<string, string> TextMap1;
            public static Func<OnlineHub.PartyMember, bool> MemberFilter1;
            public static Func<OnlineHub.PartyMember, string> MemberText;
            public static Func<OnlineHub.PartyMember, bool> MemberFilter2;
            public static Func<OnlineHub.PartyMember, bool> MemberFilter3;
            public static Func<OnlineHub.ChatLine, ValueTuple<System.DateTime, string>> ChatKey;
            public static Func<GameServer.Friend, bool> FriendFilter3;
            public static Func<GameServer.Friend, bool> FriendFilter4;
            public static Func<GameServer.Friend, string> FriendText2;
            public static Action<string> ErrorDone6;
            public static Action<string> ErrorDone7;
            public static Func<ValueTuple<string, int>, string> KeyOf1;
            public static Func<GameServer.Channel, bool> ChannelFilter1;
            public static Func<GameServer.Channel, bool> ChannelFilter2;
            public static Func<GameServer.Channel, bool> ChannelFilter3;
            public static Action<string> ErrorDone8;
            public static Func<GameServer.QueuedPlayer, bool> QueueFilter1;
            public static Func<GameServer.QueuedPlayer, bool> QueueFilter2;
            public static Func<GameServer.QueuedPlayer, bool> QueueFilter3;
            public static Func<PilotInfo, TankTyrant.Meta.AvatarLook> PilotLook5;
            public static Func<string, bool> KeyFilter2;
            public static Comparison<TankTyrant.Meta.TitleCount> TitleOrder;
            public static Action<GameServer.FriendList, string> FriendsDone3;
            public static Action<string> ErrorDone9;
            public static Func<GameServer.TicketBot, TankTyrant.Meta.BotRoster.Bot> TicketBotToRoster;
            public static Func<PilotInfo, TankTyrant.Meta.AvatarLook> PilotLook6;
            public static Converter<FeatCount, string> FeatText2;
            public static Func<ValueTuple<string, int>, string> KeyOf2;
            public static Func<string, bool> KeyFilter3;
            public static Func<ValueTuple<string, int>, string> KeyOf3;
            public static Func<string, ValueTuple<string, int>> ToKeyCount;
            public static Func<ValueTuple<string, int>, string> KeyOf4;
            public static Func<ChibiSets.Set, bool> PlainSet;
            public static Func<ValueTuple<string, int>, string> KeyOf5;
            public static Func<string, bool> KeyFilter4;
            public static Func<ValueTuple<string, int>, string> KeyOf6;
            public static Func<string, bool> KeyFilter5;
            public static Func<ValueTuple<string, int>, string> KeyOf7;
            public static Func<string, bool> KeyFilter6;
            public static Func<ValueTuple<string, int>, string> KeyOf8;
            public static Func<string, bool> KeyFilter7;
            public static Func<TankTyrant.Meta.DailyMission, string> MissionText;
            public static Action<string> ErrorDone10;
            public static Action<string> ErrorDone11;
            public static Action<string> ErrorDone12;
            public static Action<string> ErrorDone13;
            public static Action<string> ErrorDone14;
            public static Func<string, string> TextMap2;
            public static Func<string, bool> KeyFilter8;
            public static Func<MapKit.Entry, string> MapEntryText;
            public static Func<GameServer.Channel, bool> ChannelFilter4;
            public static Func<int, GUIStyle> StyleForSize2;
            public static Func<TankTyrant.Meta.DailyMission, bool> MissionFilter;
            public static Predicate<TankTyrant.Meta.ScoreLine> ScoreMatch;
            public static readonly GameApp.Lambdas Instance = new Lambdas();

            /// <summary>
            /// Looks the key up in ChibiCatalog. An unknown key gives a null rarity and so returns
            /// false, and only three exact rarity strings pass.
            /// </summary>
            internal bool IsRareOrBetter(string k)
            {
                string rarity = ChibiCatalog.ByKey(k)?.rarity;
                return rarity == "zeldzaam" || rarity == "episch" || rarity == "legendarisch";
            }

            /// <summary>
            /// Returns the key half of a (key, count) pair. KeyOfPair2 through KeyOfPair5 do the
            /// same.
            /// </summary>
            internal string KeyOfPair1(ValueTuple<string, int> l)
            {
                return l.Item1;
            }

            /// <summary>
            /// Pairs the key with a count of zero.
            /// </summary>
            internal ValueTuple<string, int> ToPair(string k)
            {
                return new ValueTuple<string, int>(k, 0);
            }

            internal bool IsPlainSet(ChibiSets.Set @set)
            {
                // A set passes only when none of its five flags (event, collection, rank,
                // supporter, founder) is set.
                return !@set.IsEvent && !@set.IsCollection && !@set.IsRankSet && !@set.IsSupporter && !@set.IsFounder;
            }

            internal string KeyOfPair2(ValueTuple<string, int> l)
            {
                return l.Item1;
            }

            internal bool IsRare(string k)
            {
                // Matches a single rarity string, unlike IsRareOrBetter. An unknown key gives
                // false.
                return ChibiCatalog.ByKey(k)?.rarity == "zeldzaam";
            }

            internal string KeyOfPair3(ValueTuple<string, int> l)
            {
                return l.Item1;
            }

            internal bool IsFlagOrSticker1(string k)
            {
                // Passes keys that start with either of the two prefixes. IsFlagOrSticker2 applies
                // the same test.
                return k.StartsWith("vlag/") || k.StartsWith("sticker/");
            }

            internal string KeyOfPair4(ValueTuple<string, int> l)
            {
                return l.Item1;
            }

            internal bool IsFlagOrSticker2(string k)
            {
                return k.StartsWith("vlag/") || k.StartsWith("sticker/");
            }

            internal string KeyOfPair5(ValueTuple<string, int> l)
            {
                return l.Item1;
            }

            internal bool IsLegendary(string k)
            {
                // An exact match on one rarity string. Keys not in the catalog give false.
                return ChibiCatalog.ByKey(k)?.rarity == "legendarisch";
            }
        }

        /// <summary>
        /// Builds the text key from the tank's role, so every role needs a matching "tank.role."
        /// entry in GameText.
        /// </summary>
        internal static string RoleText(TankDefinition d)
        {
            return GameText.Get("tank.role." + d.Role);
        }

        /// <summary>
        /// Rows whose reward carries an item are 104 high, and all other rows are 50.
        /// </summary>
        internal static float ChestRowHeight (ValueTuple<string, ChestReward> c) { return c.Item2.Item != null ? 104 : 50; }

        internal static bool SetHolds(string key, ChibiSets.Set set)
        {
            // A key belongs to a set if it equals one of the set's items or is that item followed
            // by "@" and more text, compared ordinally. For example, "cap@red" matches the item
            // "cap", but "capx" does not.
            return set.items.Any(item => key == item || key.StartsWith(item + "@", StringComparison.Ordinal));
        }

        private sealed class ResultScope
        {
            public GameApp app;
            public float t;
            internal float Appear(int order)
            {
                // Each step up in order starts 0.12 later on the scaled clock. For example, if t *
                // VictoryHold is 0.5, order 2 gets 0.5 - 0.24 = 0.26 before easing, while order 5
                // gets -0.1, which is clamped to 0.
                return EaseLayout(Mathf.Clamp01(t * VictoryHold - order * 0.12f));
            }

            internal void SaveProfile()
            {
                // Writes the app's current profile through ProfileStore.
                ProfileStore.Save(app._profile);
            }
        }

        private sealed class RowScope
        {
            public GUIStyle textStyle;
            internal float RowHeight(string text)
            {
                // Measures the wrapped text at width 392 and adds 16, with a floor of 50. A line
                // that measures 20 gives 36, which is raised to 50.
                return Mathf.Max(50f, textStyle.CalcHeight(new GUIContent(text), 392) + 16);
            }

            internal float RowSpacing((string key, string text) r)
            {
                // Adds a gap of 6 below each row's height.
                return RowHeight(r.text) + 6;
            }
        }

        private sealed class AccountScope
        {
            public GameApp app;
            public float lx;
            public float yy;
            /// <summary>
            /// Draws at the scope's current lx and yy, and the method never changes yy itself.
            /// </summary>
            internal void LabelRow(string key)
            {
                TextFit.Label(new Rect(lx, yy, 220, ResItemH), GameText.Get(key), NeonGui.Label);
            }

            internal void DeleteDone(string e)
            {
                // A null error clears the message. Every failure shows the same general text,
                // unlike DeleteNameDone.
                app._deleteError = e == null ? null : GameText.Get("account.delete_error");
            }

            internal void DeleteNameDone(string e)
            {
                // A "delete_name" error gets its own text, and only a success clears _deleteOpen.
                app._deleteError = e == null
                    ? null
                    : GameText.Get(e == "delete_name" ? "account.delete_name" : "account.delete_error");
                if (e == null)
                {
                    app._deleteOpen = false;
                }
            }
        }

        /// <summary>
        /// Layout state for drawing the streamer settings. Heading and Hint draw at y and then move
        /// it down, so they stack in the order they are called.
        /// </summary>
        private sealed class StreamerPanel
        {
            public GameApp app;
            public float lx;
            public float y;
            public float contentW;
            public GUIStyle wrap;
            internal void RefreshStreamer(Action<string> done)
            {
                GameServer.RefreshStreamer(app._profile, done);
            }

            internal void Heading(string key)
            {
                UiKit.Text(new Rect(lx, y, contentW - lx, 28), GameText.Get(key), 19, TextAnchor.MiddleLeft,
                           UiKit.Gold);
                // Moves y down by NameInset, not by the 28-unit height that was drawn.
                y += NameInset;
            }

            internal void Hint(string key)
            {
                TextFit.Label(new Rect(lx, y, contentW - lx - 10, 22), "<color=#AAB>" + GameText.Get(key) + "</color>",
                              wrap);
                // Moves down 26 after a 22-high line, which leaves a 4-unit gap.
                y += 26;
            }

            internal void CopyButton(Rect r, string text)
            {
                if (UiKit.Button(r, GameText.Get("streamer.set.copy"), UiKit.Kind.Plate, null, 13))
                {
                    // Copies the text to the system clipboard and writes the shared
                    // _streamerMessage, the same field that LobbyPanel.CopyButton writes.
                    GUIUtility.systemCopyBuffer = text;
                    app._streamerMessage = GameText.Get("streamer.set.copied");
                }
            }
        }

        private sealed class PlatformScope
        {
            public GameApp.StreamerPanel panel;
            public string platform;

            /// <summary>
            /// Compares the channel's platform with the one this scope was made for.
            /// </summary>
            internal bool IsPlatform(GameServer.Channel a)
            {
                return a.platform == platform;
            }
        }

        private sealed class LinkScope
        {
            public GameApp.PlatformScope platformScope;
            public string p;
            internal void StartLink(Action<string> done)
            {
                GameServer.StartLink(platformScope.panel.app._profile, p, delegate(string url, string error)
                {
                    if (url != null && url.StartsWith("https://"))
                    {
                        Application.OpenURL(url);
                        // Sets when the link wait ends, LinkWaitSeconds from now on unscaled time.
                        // It is set only when a URL was opened.
                        platformScope.panel.app._linkWaitUntil = Time.unscaledTime + LinkWaitSeconds;
                    }

                    done(error);
                });
            }
        }

        private sealed class UnlinkScope
        {
            public string p;
            public GameApp.PlatformScope platformScope;
            internal void Unlink(Action<string> done)
            {
                GameServer.Unlink(platformScope.panel.app._profile, p, done);
            }
        }

        private sealed class ChannelScope
        {
            public GameServer.Channel ch;
            public GameApp.StreamerPanel panel;
            /// <summary>
            /// MakeInvite1 and MakeInvite2 send the same request for this channel's platform.
            /// </summary>
            internal void MakeInvite1(Action<string> done)
            {
                GameServer.MakeInvite(panel.app._profile, ch.platform, done);
            }

            internal void MakeInvite2(Action<string> done)
            {
                GameServer.MakeInvite(panel.app._profile, ch.platform, done);
            }

            internal void RemoveInvite(Action<string> done)
            {
                GameServer.RemoveInvite(panel.app._profile, ch.platform, done);
            }
        }

        private sealed class HelperScope
        {
            public GameServer.Helper hp;
            public GameApp.ChannelScope channelScope;
            internal void RemoveHelper(Action<string> done)
            {
                // Removes the helper by player id on the channel's platform, reaching the profile
                // through the channel scope's panel.
                GameServer.RemoveHelper(channelScope.panel.app._profile, channelScope.ch.platform, hp.playerId, done);
            }
        }

        private sealed class NewHelperScope
        {
            public string id;
            public GameApp.ChannelScope channelScope;
            internal void AddHelper(Action<string> done)
            {
                GameServer.AddHelper(channelScope.panel.app._profile, channelScope.ch.platform, id, done);
            }
        }

        /// <summary>
        /// Layout state for the lobby settings. Hint behaves as it does in StreamerPanel, and
        /// CopyButton here can take a different text key for the button label.
        /// </summary>
        private sealed class LobbyPanel
        {
            public GameApp app;
            public float lx;
            public float y;
            public float contentW;
            public GUIStyle wrap;
            internal void Hint(string key)
            {
                TextFit.Label(new Rect(lx, y, contentW - lx - 10, 22), "<color=#AAB>" + GameText.Get(key) + "</color>",
                              wrap);
                y += 26;
            }

            internal void CopyButton(Rect r, string text, string label = "streamer.set.copy")
            {
                if (UiKit.Button(r, GameText.Get(label), UiKit.Kind.Plate, null, 13))
                {
                    GUIUtility.systemCopyBuffer = text;
                    app._streamerMessage = GameText.Get("streamer.set.copied");
                }
            }

            internal void JoinCode(Rect r, string text, int size = 15)
            {
                // The toggle sits 4 units to the right of the field, ResItemH high and centred
                // vertically against it.
                Rect toggle = new Rect(r.xMax + 4, r.y + (r.height - ResItemH) / 2, 36, ResItemH);
                UiKit.Inset(r);
                Rect textRect = new Rect(r.x + 6, r.y, r.width - 12, r.height);
                // A hidden code always shows six dots, whatever its length. A shown code longer
                // than 8 characters at a size under 20 is cut to an ellipsis plus its last six
                // characters. For example, "ABCDEFGHIJ" at size 15 shows "…EFGHIJ".
                string value = app._showJoinCode
                                   ? text.Length > 8 && size < 20 ? "…" + text.Substring(text.Length - 6) : text
                                   : "••••••";
                UiKit.Text(textRect, value, size, TextAnchor.MiddleCenter, UiKit.Gold, 0, UiKit.Body);
                // The full code appears on hover only while codes are shown.
                if (app._showJoinCode)
                {
                    HoverText.Request(r, text);
                }

                // _showJoinCode is a single app field, so pressing any one toggle shows or hides
                // every join code drawn with it.
                if (UiKit.Button(toggle, app._showJoinCode ? "◉" : "◎", UiKit.Kind.Plate, null, 20))
                {
                    app._showJoinCode = !app._showJoinCode;
                }

                HoverText.Request(toggle, GameText.Get(app._showJoinCode ? "streamer.set.code_hide" : "streamer.set.code_show"));
            }
        }

        private sealed class LobbyChannelScope
        {
            public GameServer.Channel ch;
            public GameApp.LobbyPanel panel;
            internal void OpenLobby(Action<string> done)
            {
                // Opens the lobby on the channel with the app's current _lobbyHostPlays choice,
                // passing 8 and false as fixed arguments.
                GameServer.OpenLobby(panel.app._profile, ch.channel, 8, panel.app._lobbyHostPlays, false, done);
            }

            internal void MakeInvite(Action<string> done)
            {
                GameServer.MakeInvite(panel.app._profile, ch.platform, done);
            }
        }

        private sealed class LobbyCodeScope
        {
            public string code;
            public bool isMega;
            public GameApp.LobbyPanel panel;
            internal void HostPlays(Action<string> done)
            {
                GameServer.SetHostPlays(panel.app._profile, code, true, done);
            }

            internal void HostWatches(Action<string> done)
            {
                GameServer.SetHostPlays(panel.app._profile, code, false, done);
            }

            internal void BackToPvp()
            {
                // Does nothing unless the lobby is a mega lobby. A mega lobby is switched back to
                // pvp through StreamerAct.
                if (isMega)
                {
                    panel.app.StreamerAct(delegate(Action<string> done)
                    {
                        GameServer.SetLobbyKind(panel.app._profile, code, "pvp", done);
                    });
                }
            }

            internal void SetPvp(Action<string> done)
            {
                GameServer.SetLobbyKind(panel.app._profile, code, "pvp", done);
            }

            internal void SetMega(Action<string> done)
            {
                GameServer.SetLobbyKind(panel.app._profile, code, "mega", done);
            }

            internal void CloseLobby(Action<string> done)
            {
                GameServer.CloseLobby(panel.app._profile, code, done);
            }
        }

        private sealed partial class LobbyPlayersScope
        {
            public GameApp app;
            public string me;
            public GameServer.StreamerLobbyInfo lobby;
            public string code;
            public float cx;
            public float y;
            public int first;
            public int second;

            internal void LobbyPlayersDone(List<GameServer.QueuedPlayer> list, string error)
            {
                // The busy flag and the request time are updated even when the fetch failed. The
                // earlier _lobbyPlayers list is kept unless a new one arrived.
                app._lobbyPlayersBusy = false;
                app._lobbyPlayersAt = Time.unscaledTime;
                if (list != null)
                {
                    app._lobbyPlayers = list;
                }
            }
        }
    }
}
