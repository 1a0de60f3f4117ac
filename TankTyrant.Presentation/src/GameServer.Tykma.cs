using System;
using UnityEngine;
using UnityEngine.Networking;
using TankTyrant.Meta;

namespace TankTyrant.Presentation.Game
{
    // A transfer code: a long code is parked on the server and fetched back with a short one.

    /// <summary>Places a transfer code on the server.</summary>
    public sealed partial class GameServer
    {
        public static void ParkTransfer(string longCode, Action<string> done)
        {
            // Sent without auth, so it works before any account exists.
            Send("POST", "/api/transfer", JsonUtility.ToJson(new TransferBody { data = longCode }), null,
                 (ok, json) => done(ok ? JsonUtility.FromJson<TransferCode>(json)?.code : null));
        }

        public static void FetchTransfer(string shortCode, Action<string, string> done)
        {
            Send("GET", "/api/transfer/" + Uri.EscapeDataString(shortCode), null, null,
                 (ok, json) => done(ok ? JsonUtility.FromJson<TransferBody>(json)?.data : null,
                                    ok ? null : ErrorKey(json)));
        }

        /// <summary>The endpoints a browser may reach: writing a code and reading one back.</summary>
        public static bool WebAllowed(string path)
        {
            // Matching is case-sensitive, and the path must be exactly "/api/transfer" or sit
            // under it.
            return path != null
                   && (path == "/api/transfer" || path.StartsWith("/api/transfer/",
                                                                  StringComparison.Ordinal));
        }

        [Serializable] sealed class TransferBody { public string data; }
        [Serializable] sealed class TransferCode { public string code; }
    }
}
