using System;
using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameServer
    {
        // --- WALLET ---------------------------------------------------

        /// <summary>The account's Tyrium wallet, kept on the server so spending follows the pilot.</summary>
        [Serializable]
        public sealed class WalletInfo
        {
            public bool exists;
            public long units;
            public bool purchases;
        }

        [Serializable]
        sealed class UnitsBody
        {
            public long units;
            public string reason;
            public string ticket;   // for match wins: the ticket the server issued, so credit requires a
            public string proof;    // completed match
            public string item;     // a spend says what it bought
        }

        [Serializable] sealed class TicketBody { public string online; public int simVersion; }
        [Serializable] sealed class TicketAnswer { public string ticket; }

        /// <summary>
        /// What a local match knows about itself, sent when asking the server for a ticket for it.
        /// </summary>
        [Serializable]
        public sealed class LocalTicketRequest
        {
            public int simVersion;
            public int difficulty, teamSize;
            public bool tutorial;
            public string tankId;
            public int tankRank;
            public int[] stats;
            public int uniqueEffects;
            public int gearScore;
            public bool arcade, starter;
            public string map = "";
        }

        [Serializable]
        public sealed class LocalTicketAnswer
        {
            public string ticket;
            public string seed;
            public string mapId;
            public string error;
            public bool randomMap;
            public int turnSeconds;
            public int spawnZone;
            public List<TicketBot> bots = new List<TicketBot>();
        }

        /// <summary>One computer pilot as the server sets it up.</summary>
        [Serializable]
        public sealed class TicketBot
        {
            public int index, team, botSkill, gearScore, tankRank, pilotSeed;
            public int target;
            public string tankId;
            public int[] stats;
        }

        [Serializable]
        sealed class UnitsAnswer { public long units; public string error; }

        [Serializable] sealed class PackBody { public int pack; }
        [Serializable] sealed class UrlAnswer { public string url; }

        /// <summary>The last purchase refusal from the store ("purchase_limit" / "purchase_failed").</summary>
        public static string PurchaseRefused;

        static bool _walletHooked;
        static WalletInfo _walletBeforeShots;
        static bool _walletShots;

        /// <summary>The account's wallet, or exists=false if it has none yet.</summary>
        public static WalletInfo Wallet { get; private set; }

        /// <summary>
        /// Loads the wallet when there is one, creating it from this device's local units when there
        /// isn't (the player's existing balance is the starting point). Fire and forget.
        /// </summary>
        public static void SyncWallet(PlayerProfile p)
        {
            if (!Registered(p))
            {
                return;
            }
            if (!_walletHooked)
            {
                _walletHooked = true;
                // Subscribed once per run, so each wallet change is passed on only once.
                Tyrium.UnitsChanged += PassOn;
            }
            Send("GET", "/api/wallet", null, p, (ok, json) =>
            {
                if (!ok)
                {
                    return;  // offline — the local balance keeps showing
                }
                var info = JsonUtility.FromJson<WalletInfo>(json);
                // An exists flag of false means the account has no wallet yet, so this device's
                // local balance is imported.
                if (info.exists)
                {
                    Wallet = info;
                    Tyrium.SetUnits(p, info.units);
                    ProfileStore.Save(p);
                }
                else
                {
                    // First time: the server takes this device's balance as the account's.
                    Send("POST", "/api/wallet/import",
                         JsonUtility.ToJson(new UnitsBody { units = Tyrium.Units(p) }), p, (ok2, json2) =>
                         {
                             if (!ok2)
                             {
                                 return;
                             }
                             info.exists = true;
                             info.units = JsonUtility.FromJson<UnitsAnswer>(json2).units;
                             Wallet = info;
                             Tyrium.SetUnits(p, info.units);
                             ProfileStore.Save(p);
                         });
                }
            });
        }

        /// <summary>
        /// Passes one wallet change on to the server. An earn carries the ticket+proof the server
        /// issued, so it counts only for a match actually played.
        /// </summary>
        static void PassOn(PlayerProfile p, long units, string reason, string item)
        {
            // Nothing is sent until a wallet has been loaded, so no changes are passed on before
            // the first sync.
            if (!Registered(p) || Wallet == null || units == 0)
            {
                return;  // offline: the device's own balance stands until it can reconcile
            }
            bool spend = units < 0;
            // The server gets the amount as a positive number. The endpoint path says whether it
            // is a spend or an earn.
            var body = new UnitsBody { units = Math.Abs(units), reason = reason, item = spend ? item : null };
            if (!spend)
            {
                body.ticket = p.PendingTicket;
                body.proof = p.PendingProof;
                // The proof is used up now, not after the round trip.
                p.PendingTicket = p.PendingProof = null;
            }
            string payload = JsonUtility.ToJson(body);
            Send("POST", spend ? "/api/wallet/spend" : "/api/wallet/earn", payload, p, (ok, json) =>
            {
                var answer = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<UnitsAnswer>(json);
                // "not_enough" still carries the server's balance, so that balance is adopted.
                if (answer != null && (ok || answer.error == "not_enough"))
                {
                    Wallet.units = answer.units;             // adopt what the server says, spend or earn
                    Tyrium.SetUnits(p, answer.units);
                    ProfileStore.Save(p);
                }
                else if (!ok)
                {
                    // Refused or failed: adopt what the server has.
                    SyncWallet(p);
                }
            }, 8);
        }

        // --- MATCH TICKETS --------------------------------------------

        /// <summary>
        /// Asks the server for a ticket for a local match. The answer carries the seed, map and bots
        /// the match is to be played with.
        /// </summary>
        public static void LocalMatchTicket(PlayerProfile p, LocalTicketRequest request, Action<LocalTicketAnswer, string> done)
        {
            if (!Registered(p))
            {
                done(null, "offline");
                return;
            }
            // The sim version is always set to 100, whatever the caller sent.
            request.simVersion = 100;
            // For the first three matches, an onboarding step is reported: match1_started,
            // match2_started and match3_started.
            if (p.MatchesPlayed < 3)
            {
                Step(p, string.Format("match{0}_started", p.MatchesPlayed + 1));
            }
            Send("POST", "/api/matches/start", JsonUtility.ToJson(request), p, (ok, json) =>
            {
                LocalTicketAnswer answer = null;
                try { answer = ok && !string.IsNullOrEmpty(json) ? JsonUtility.FromJson<LocalTicketAnswer>(json) : null; }
                catch (Exception) { answer = null; }
                ulong seed;
                // An answer is only good if it has a ticket and a seed that parses as a ulong.
                // Otherwise the error is "answer", or the server's key.
                if (answer == null || string.IsNullOrEmpty(answer.ticket) || !ulong.TryParse(answer.seed, out seed))
                {
                    done(null, ok ? "answer" : ErrorKey(json) ?? "offline");
                    return;
                }
                done(answer, null);
            });
        }

        /// <summary>Asks the server for a ticket for an online match.</summary>
        public static void OnlineMatchTicket(PlayerProfile p, string onlineMatch, Action<string> done)
        {
            if (!Registered(p) || string.IsNullOrEmpty(onlineMatch))
            {
                done(null);
                return;
            }
            var body = new TicketBody { simVersion = 100, online = onlineMatch };
            Send("POST", "/api/matches/start", JsonUtility.ToJson(body), p,
                 (ok, json) => done(ok ? JsonUtility.FromJson<TicketAnswer>(json)?.ticket : null));
        }

        /// <summary>
        /// Claims the welcome gift. Answers true when it was granted now, false when it had been
        /// claimed already, and null when the server could not be asked.
        /// </summary>
        public static void ClaimTourGift(PlayerProfile p, Action<bool?> done)
        {
            if (!Registered(p))
            {
                done(null);
                return;
            }
            Send("POST", "/api/wallet/welcome", "{}", p, (ok, json) =>
            {
                var answer = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<UnitsAnswer>(json);
                // "already" still carries the balance, so the balance is adopted and done gets
                // false.
                if (answer != null && (ok || answer.error == "already"))
                {
                    if (Wallet != null)
                    {
                        Wallet.units = answer.units;
                    }
                    Tyrium.SetUnits(p, answer.units);
                    done(ok);
                    return;
                }
                done(null);
            });
        }

        /// <summary>Opens purchases on a stand-in wallet while screenshots are taken, and puts the real one back after.</summary>
        internal static void ShotsPurchases(bool open)
        {
            // The real wallet is saved only on the first open, so opening twice does not lose it.
            if (open && !_walletShots)
            {
                _walletBeforeShots = Wallet;
                _walletShots = true;
                Wallet = new WalletInfo { exists = true, units = Wallet?.units ?? 0, purchases = true };
                return;
            }
            if (!open && _walletShots)
            {
                Wallet = _walletBeforeShots;
                _walletShots = false;
            }
        }

        /// <summary>Reloads the wallet and adopts its balance.</summary>
        public static void RefreshWallet(PlayerProfile p, Action<long> done)
        {
            Send("GET", "/api/wallet", null, p, (ok, json) =>
            {
                // On failure done is never called, so callers must not wait for it.
                if (!ok)
                {
                    return;
                }
                Wallet = JsonUtility.FromJson<WalletInfo>(json);
                Tyrium.SetUnits(p, Wallet.units);
                ProfileStore.Save(p);
                done(Wallet.units);
            });
        }

        /// <summary>Reports a rated clan-battle match, proven by its ticket and proof.</summary>
        public static void ClanBattleResult(PlayerProfile p, string ticket, string proof, Action<ClanBattleAnswer> done)
        {
            if (string.IsNullOrEmpty(ticket) || string.IsNullOrEmpty(proof)) { done(null); return; }
            Send("POST", "/api/clanbattle/result",
                 JsonUtility.ToJson(new ClanBattleBody { ticket = ticket, proof = proof }), p, (ok, json) =>
                     done(ok ? JsonUtility.FromJson<ClanBattleAnswer>(json) : null));
        }
    }
}
