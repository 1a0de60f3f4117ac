/*
 * Draws parts of the game's result, lobby and stat screens, and holds small classes that carry
 * values into callbacks. Tile layout measures every width first, and then places each tile after
 * the sum of the earlier widths plus fixed gaps; result buttons use the same scheme. hd.DrawRow
 * draws one lobby queue row. Each of its buttons sends a GameServer request through
 * bff.StreamerAct, and the request's callback resets _lobbyPlayersAt before passing the error on.
 * The scope classes run the same requests and handlers, and write their results back into GameApp
 * fields such as _lobby, _profile and the class XP values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Presentation;
using TankTyrant.Sim.Match;
using UnityEngine;
#pragma warning disable CA1416
namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Takes the wider of the label (measured with a.labelStyle) and the value (measured at
        /// 22pt), then adds 20 for the 10 px inset on each side that DrawTile uses. For example, a
        /// label of 80 and a value of 60 give 100.
        /// </summary>
        private static float TileWidth(string label, string value, ref fm a)
        {
            return Mathf.Max(TextFit.Width(label, a.labelStyle),
                             UiKit.TextStyle(22, TextAnchor.MiddleLeft).CalcSize(new GUIContent(value)).x) + 20;
        }

        private static Rect TileRect(int i, ref fm a)
        {
            // x is area.x plus the widths of all earlier tiles plus an 8 px gap per earlier tile.
            // With widths [100,120,90], tile 2 starts at area.x+220+16. i must index tileWs.
            return new Rect(a.area.x + a.tileWs.Take(i).Sum() + i * 8, a.area.y, a.tileWs[i], a.area.height);
        }

        private static void DrawTile(Rect r, string label, string value, Color color, ref fm a)
        {
            UiKit.Card(r);
            // The label sits in a 22 px strip 2 px below the top, and the 22pt value sits under it
            // at y+22. Both are inset by the 10 px that TileWidth reserved.
            TextFit.OneLine(new Rect(r.x + 10, r.y + 2, r.width - 20, 22), label, a.labelStyle);
            UiKit.Text(new Rect(r.x + 10, r.y + 22, r.width - 20, 26), value, 22, TextAnchor.MiddleLeft, color);
        }

        private static string PluralKey(string k, ref ih a)
        {
            // Uses the ".many" key when a.m.Target is not 1 and GameText has that entry. A lookup
            // that returns the key itself counts as missing, so the bare key is used instead.
            return a.m.Target != 1 && GameText.Get(k + ".many") != k + ".many" ? k + ".many" : k;
        }

        private sealed partial class hd
        {
            internal void DrawRow(GameServer.QueuedPlayer p)
            {
                var state = p.playerId == this.me ? "<b>" + p.name + "</b> (" + GameText.Get("streamer.set.you") + ")" : p.name;
                TextFit.Label(new Rect(this.cx, this.y, 230f, 28f), state, NeonGui.Label);
                var bx = this.cx + 236f;
                // The id is copied so the button callbacks use the player shown in this row.
                var ry = p.playerId;
                for (var t = 0; t < 2; t++)
                {
                    // A for-loop variable is shared by every closure made in the loop, so each
                    // team button needs its own copy.
                    var team = t;
                    // A team counts as full when its count (a for team 0, b for team 1) has
                    // reached teamSize and the player isn't on it. With teamSize 2 and a=2, a
                    // player on B cannot pick A.
                    var taken = (team == 0 ? this.a : this.b) >= this.lobby.teamSize && p.team != team;
                    var gui = GUI.enabled;
                    // The button for the player's current team is also disabled, as are all
                    // buttons while _streamerBusy is set. The Accent style marks the current team.
                    GUI.enabled = gui && !taken && p.team != team && !this.bff._streamerBusy;
                    if (UiKit.Button(new Rect(bx, y, 40f, 28f), team == 0 ? "A" : "B", p.team == team ? UiKit.Kind.Accent : UiKit.Kind.Plate, size: 13))
                    {
                        this.bff.StreamerAct(done => GameServer.Pick(this.bff._profile, this.code, ry, team, e =>
                        {
                            this.bff._lobbyPlayersAt = -10f;
                            done(e);
                        }));
                    }
                    // IMGUI reads GUI.enabled while controls are drawn, so it is restored before
                    // later controls are drawn.
                    GUI.enabled = gui;
                    bx += 44f;
                }
                // Only players already on a team (team >= 0) can be sent back, and never the local
                // player. Team -1 means the queue.
                if (p.team >= 0 && p.playerId != me)
                {
                    if (UiKit.Button(new Rect(bx, this.y, 76f, 28f), GameText.Get("streamer.set.to_queue"), UiKit.Kind.Plate, size: 12))
                    {
                        this.bff.StreamerAct(done => GameServer.Pick(this.bff._profile, this.code, ry, -1, e =>
                        {
                            this.bff._lobbyPlayersAt = -10f;
                            done(e);
                        }));
                    }
                }
                if (p.playerId != me)
                {
                    // Placed at bx+80 whether or not the queue button was drawn, so the remove
                    // buttons line up in one column.
                    if (UiKit.Button(new Rect(bx + 80f, this.y, 76f, 28f), GameText.Get("streamer.set.remove"), UiKit.Kind.Plate, size: 12))
                    {
                        this.bff.StreamerAct(done => GameServer.KickFromLobby(this.bff._profile, this.code, ry, false, e =>
                        {
                            this.bff._lobbyPlayersAt = -10f;
                            done(e);
                        }));
                    }
                }
                // y is a shared field, so rows must be drawn in order.
                y += GameApp.ResItemH;
            }
        }

        /// <summary>
        /// Holds one player id and its row for the queue and remove requests, which behave as
        /// DrawRow's buttons do.
        /// </summary>
        private sealed class RowScope
        {
            public string id;
            public GameApp.hd row;
            public RowScope() { }

            internal void ToQueue(Action<string> done)
            {
                GameServer.Pick(this.row.bff._profile, this.row.code, this.id, -1, e =>
                {
                    this.row.bff._lobbyPlayersAt = -10f;
                    done(e);
                });
            }

            internal void Remove(Action<string> done)
            {
                GameServer.KickFromLobby(this.row.bff._profile, this.row.code, this.id, false, e =>
                {
                    this.row.bff._lobbyPlayersAt = -10f;
                    done(e);
                });
            }
        }

        private sealed class TeamPickScope
        {
            public int team;
            public GameApp.RowScope rowScope;
            public TeamPickScope() { }

            internal void Pick(Action<string> done)
            {
                GameServer.Pick(this.rowScope.row.bff._profile, this.rowScope.row.code, this.rowScope.id, team, e =>
                {
                    this.rowScope.row.bff._lobbyPlayersAt = -10f;
                    done(e);
                });
            }
        }

        private sealed class NameMatchScope
        {
            public int team;
            public string wanted;
            public GameApp.hd row;
            public NameMatchScope() { }

            /// <summary>
            /// Ordinal and case-insensitive. Two null names count as equal.
            /// </summary>
            internal bool IsExact(GameServer.QueuedPlayer p) => string.Equals(p.name, this.wanted, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Null names never match, and an empty wanted matches every other name.
            /// </summary>
            internal bool StartsWithWanted(GameServer.QueuedPlayer p) => p.name != null && p.name.StartsWith(this.wanted, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class NamedPickScope
        {
            public string id;
            public GameApp.NameMatchScope nameMatch;
            public NamedPickScope() { }

            internal void Pick(Action<string> done)
            {
                GameServer.Pick(this.nameMatch.row.bff._profile, this.nameMatch.row.code, this.id, this.nameMatch.team, e =>
                {
                    this.nameMatch.row.bff._lobbyPlayersAt = -10f;
                    done(e);
                });
            }
        }

        private sealed class JoinScope
        {
            public GameApp app;
            public string code;
            public JoinScope() { }

            /// <summary>
            /// The result arrives through OnJoined.
            /// </summary>
            internal void Join() => GameServer.JoinLobby(this.app._profile, this.code, OnJoined);

            internal void OnJoined(GameServer.StreamerLobbyInfo info, string error)
            {
                // On failure, nothing is changed except through JoinFailed.
                if (info == null)
                {
                    this.app.JoinFailed(error);
                    return;
                }
                this.app._joinBusy = false;
                this.app._joinMessage = null;
                this.app._joinInput = "";
                this.app._lobby = info;
                // The next poll is due 5 s later on the unscaled clock, so pausing time scale does
                // not delay it.
                this.app._lobbyPollAt = Time.unscaledTime + 5f;
                this.app._joinPopup = true;
                GameAudio.Play("klik", TitleFade);
            }
        }

        private sealed class LockedScope
        {
            public List<(string, int)> locked;
            public GameApp app;
            public LockedScope() { }

            internal bool IsHookSet(ChibiSets.Set set) => set.id == this.app._profile.HookSet;
        }

        private sealed class RareFilterScope
        {
            public bool rare;
            public GameApp.LockedScope lockedScope;
            public RareFilterScope() { }

            /// <summary>
            /// Keeps the locked keys that pass wr for this set. When rare is set, it keeps only
            /// keys whose catalog entry has rarity "zeldzaam"; a key with no catalog entry drops
            /// out through the null check.
            /// </summary>
            internal List<string> LockedIn(ChibiSets.Set set) => this.lockedScope.locked.Select(l => l.Item1).Where(k => GameApp.wr(k, set) && (!this.rare || ChibiCatalog.ByKey(k)?.rarity == "zeldzaam")).ToList();

            /// <summary>
            /// The list is rebuilt on every call.
            /// </summary>
            internal bool HasLocked(ChibiSets.Set set) => this.LockedIn(set).Count > 0;
        }

        private sealed class ResultScope
        {
            public TankTyrant.Sim.Match.TankState me;
            public GameApp app;
            public int localTank;
            public TankTyrant.Sim.Match.Match match;
            public string xpTicket;
            public ResultScope() { }

            internal bool IsOwnSide(OnlineHub.ClanSide c) => c.team == this.me.Team;

            internal void ApplyClanBattle(GameServer.ClanBattleAnswer answer)
            {
                this.app._clanBattle = answer;
                this.app._clanBattleAt = Time.unscaledTime;
                // The answer and its time are stored even when the answer is null, but the rank
                // changes only for a real answer.
                if (answer != null) this.app._profile.ClanRank = answer.rank;
            }

            internal bool HasBackdrop(MapKit.Entry m) => this.app._profile.Backdrops.Contains(m.id);

            /// <summary>
            /// A tuple counts when Item3 is the local tank and the tank at index Item2 is on
            /// another team.
            /// </summary>
            internal bool IsClaimed((int, int, int, int) k) => k.Item3 == this.localTank && this.match.Tanks[k.Item2].Team != this.me.Team;

            internal void AwardXp()
            {
                GameServer.AwardClassXp(this.app._profile, this.xpTicket, (classId, gained, total) =>
                {
                    // A gain of zero or less leaves the XP display fields unchanged and skips the
                    // save.
                    if (gained <= 0) return;
                    this.app._classXpClass = classId;
                    this.app._classXpGained = gained;
                    this.app._classXpAt = Time.unscaledTime;
                    ProfileStore.Save(this.app._profile);
                });
            }
        }

        private sealed class ResetScope
        {
            public float lx;
            public float y;
            public GameApp app;
            public Func<bool> showJoinStreamer;
            public ResetScope() { }

            internal void Label(string key) => TextFit.Label(new Rect(this.lx, this.y, 220f, ResItemH), GameText.Get(key), NeonGui.Label);

            internal void OnRemoved(string error)
            {
                // A failed removal is only logged; the profile is reset anyway.
                if (error != null)
                {
                    Debug.LogWarning("Old player could not be removed from the server: " + error);
                }
                this.app._profile = ProfileStore.Reset();
                // Menus are rebuilt from the fresh profile. The ??= keeps one CanJoinStreamer
                // delegate across repeated calls.
                this.app._meta = new MetaScreens(this.app._profile)
                {
                    Navigate = this.app.Navigate,
                    StartTutorial = this.app.StartBattleTutorial,
                    StartTour = this.app.StartTour,
                    ShowJoinStreamer = showJoinStreamer ??= CanJoinStreamer
                };
                // The screen switches only after _meta has been replaced.
                this.app.SetScreen(Screen.CreateCharacter);
            }

            internal bool CanJoinStreamer() => GameServer.StreamersEnabled && GameServer.Registered(this.app._profile);
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct TileRow
        {
            public GUIStyle labelStyle;
            public Rect area;
            public float[] tileWs;
        }

        private sealed class MissionScope
        {
            public GameApp app;
            public int size;
            public float labelW;
            public MissionScope() { }

            internal string MissionText(DailyMission m)
            {
                var mission = new MissionRef { m = m };
                var effKey = "daily." + mission.m.Kind + ".noob";
                // In noob mode the ".noob" text is used only if it exists. Target is formatted
                // with N0, so 1500 becomes "1,500" under comma grouping.
                var text = this.app._profile.NoobMode && GameText.Get(effKey) != effKey ? GameText.Get(GameApp.xb(effKey, ref mission), mission.m.Target.ToString("N0")) : GameText.Get(GameApp.xb("daily." + mission.m.Kind, ref mission), mission.m.Target.ToString("N0"));
                return (mission.m.Done ? "✓ " : "") + text;
            }

            /// <summary>
            /// Measures at a fixed 12pt, not at size.
            /// </summary>
            internal float MissionWidth(DailyMission m) => UiKit.TextStyle(12, TextAnchor.MiddleLeft, UiKit.Body).CalcSize(new GUIContent(MissionText(m))).x;

            internal bool TooWide(DailyMission m) => UiKit.TextStyle(this.size, TextAnchor.MiddleLeft, UiKit.Body).CalcSize(new GUIContent(MissionText(m))).x > this.labelW;

            /// <summary>
            /// Allows 1 px of slack over labelW. TooWide and Overflows use the exact limit, and
            /// every call rebuilds the text.
            /// </summary>
            internal bool TooWideWithSlack(DailyMission m) => UiKit.TextStyle(this.size, TextAnchor.MiddleLeft, UiKit.Body).CalcSize(new GUIContent(MissionText(m))).x > labelW + 1f;

            internal bool Overflows(DailyMission m) => UiKit.TextStyle(this.size, TextAnchor.MiddleLeft, UiKit.Body).CalcSize(new GUIContent(MissionText(m))).x > this.labelW;
        }

        private sealed class ResultButtonsScope
        {
            public GameApp app;
            public float h;
            public ResultButtonsScope() { }

            /// <summary>
            /// Any id other than the three named falls back to the overview caption. The replays
            /// caption includes the replay count.
            /// </summary>
            internal string Caption(string id) => id == "replays"
                ? GameText.Get("replay.button", this.app._matchReplays.Count)
                : id == "again"
                ? GameText.Get("result.again")
                : id == "full"
                ? GameText.Get("web.full_game")
                : GameText.Get("result.to_overview");

            /// <summary>
            /// At least 240 px, otherwise the caption width plus 36.
            /// </summary>
            internal float Width(string id) => Mathf.Max(240f, NeonGui.Button.CalcSize(new GUIContent(Caption(id))).x + 36f);

            internal Rect Place(string id, ref ButtonRow a)
            {
                var index = a.buttons.IndexOf(id);
                // x is bx plus the widths of earlier buttons plus a 16 px gap each. With widths
                // [240,260], the second button starts at bx+256. id must be in buttons, and the
                // row sits 82 px above h.
                return new Rect(a.bx + a.widths.Take(index).Sum() + index * 16f, h - 82f, a.widths[index], 44f);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct MissionRef
        {
            public DailyMission m;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ButtonRow
        {
            public List<string> buttons;
            public float bx;
            public List<float> widths;
        }
    }
}
#pragma warning restore CA1416
