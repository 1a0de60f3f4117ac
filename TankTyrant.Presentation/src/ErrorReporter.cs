using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Vangt exceptions en foutmeldingen uit de log-hook op en stuurt ze in batches naar de server.
    /// Gewone logregels en waarschuwingen worden broodkruimels bij de volgende fout.
    ///
    /// Een batch die door een verbindingsfout of een serverfout niet aankwam, gaat terug in de
    /// wachtrij; wat bij het afsluiten nog klaarligt, gaat de volgende start mee.
    /// </summary>
    public sealed class ErrorReporter : MonoBehaviour
    {
        const float Interval = 30f;

        static readonly ErrorReports Reports = new ErrorReports();
        static ErrorReporter _instance;
        static int _mainThread;

        /// <summary>true terwijl een mislukte batch wordt teruggelegd — meldingen die dan
        /// binnenkomen worden niet opgenomen.</summary>
        static volatile bool _reportingNow;

        /// <summary>Profiel en spelcontext hangt de wereld erin, want deze laag hoort niet van UI-schermen te weten.</summary>
        public static PlayerProfile Profile;
        public static Func<string> Context;

        /// <summary>Het batch-bestand naast de opslag, waar het afsluiten 'm achterlaat voor de volgende start.</summary>
        static string PendingPath => Path.Combine(Application.persistentDataPath, "error-reports.json");

        float _nextSend;
        bool _sending;

        public static void Install(GameObject host)
        {
            if (_instance != null) return;
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            _instance = host.AddComponent<ErrorReporter>();
            Application.logMessageReceivedThreaded += OnLog;
        }

        static bool Enabled => GameSettings.ErrorReports && !Application.isEditor;

        static void OnLog(string message, string stack, LogType type)
        {
            // Set while a failed batch is being put back, so log messages raised during the return
            // are not queued as new reports.
            if (_reportingNow) return;

            if (type == LogType.Log || type == LogType.Warning)
            {
                Reports.Breadcrumb(message);
                return;
            }

            string kind = type == LogType.Exception ? "exception"
                        : type == LogType.Assert    ? "assert" : "error";

            // De context komt uit scène-state, die leest alleen hoofdthread mag.
            string context;
            try
            {
                // Other threads get a fixed context string, because Context reads scene state that
                // only the main thread may touch; a throwing Context yields an empty context.
                context = Thread.CurrentThread.ManagedThreadId != _mainThread
                    ? "background thread" : Context?.Invoke() ?? "";
            }
            catch { context = ""; }

            Reports.Add(kind, message, stack, context);
        }

        void Start()
        {
            // The first send waits ten seconds after start rather than the full interval.
            _nextSend = Time.realtimeSinceStartup + 10f;
            // Een batch dat bij het vorige sluiten niet meer weg kon, gaat bij de eerste kans.
            try
            {
                if (File.Exists(PendingPath))
                {
                    string json = File.ReadAllText(PendingPath);
                    // The file is deleted before sending, so a batch loaded at startup is sent
                    // once and never put back in the queue, since Post gets no batch list for it.
                    File.Delete(PendingPath);
                    // Saved batches of 64 KiB or more are dropped unread.
                    if (Enabled && json.Length < 64 * 1024) StartCoroutine(Post(json, null));
                }
            }
            catch (Exception) { }
        }

        void Update()
        {
            if (_sending || Time.realtimeSinceStartup < _nextSend) return;
            // The next attempt is scheduled before the checks below, so a disabled or unprobed
            // state still waits a full interval before checking again.
            _nextSend = Time.realtimeSinceStartup + Interval;
            if (!Enabled || !GameServer.Probed || !Reports.HasPending) return;

            var batch = Reports.TakeBatch();
            if (batch.Count > 0) StartCoroutine(Post(Json(batch), batch));
        }

        void OnApplicationQuit()
        {
            // Only the batch from TakeBatch is written, overwriting any earlier file; entries left
            // in the queue after that batch are lost.
            if (!Enabled || !Reports.HasPending) return;
            // Geen tijd meer om te wachten op het netwerk — de volgende start doet 't.
            try { File.WriteAllText(PendingPath, Json(Reports.TakeBatch())); }
            catch (Exception) { }
        }

        IEnumerator Post(string json, List<ErrorReports.Entry> batch)
        {
            _sending = true;
            using var req = new UnityWebRequest(GameSettings.ServerUrl.TrimEnd('/') + "/api/errors", "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 10,
            };
            req.SetRequestHeader("Content-Type", "application/json");
            var p = Profile;
            if (p != null && GameServer.Registered(p))
                req.SetRequestHeader("Authorization", "Bearer " + p.ServerPlayerId + ":" + p.ServerSecret);

            yield return req.SendWebRequest();

            // Return may log, and OnLog runs on this same call path, so the flag must be set
            // before Return and cleared in finally even if Return throws.
            _reportingNow = true;
            try
            {
                // Connection errors, 429 and 5xx go back into the queue; any other failure, such
                // as a 4xx, drops the batch.
                bool retry = req.result == UnityWebRequest.Result.ConnectionError
                          || req.responseCode == 429 || req.responseCode >= 500;
                if (retry && batch != null) Reports.Return(batch);
            }
            finally { _reportingNow = false; }
            // _sending is cleared after the finally block, so an exception from Return leaves it
            // true and Update stops sending.
            _sending = false;
        }

        // ── JsonUtility kan geen losse lijst serialiseren, dus een omhullende klasse.

        [Serializable] sealed class Item
        {
            public string fingerprint, kind, message, stack, context, breadcrumbs;
            public int count;
        }
        [Serializable] sealed class Batch
        {
            public string version, platform;
            public List<Item> reports = new List<Item>();
        }

        static string Json(List<ErrorReports.Entry> entries)
        {
            var batch = new Batch
            {
                version = GameVersion.Full,
                platform = $"{Application.platform} · {SystemInfo.graphicsDeviceName} · {SystemInfo.systemMemorySize / 1024} GB",
            };
            foreach (var e in entries)
                batch.reports.Add(new Item
                {
                    fingerprint = e.Fingerprint, kind = e.Kind,
                    message = e.Message, stack = e.Stack, context = e.Context,
                    breadcrumbs = e.Breadcrumbs, count = e.Count,
                });
            return JsonUtility.ToJson(batch);
        }
    }
}
