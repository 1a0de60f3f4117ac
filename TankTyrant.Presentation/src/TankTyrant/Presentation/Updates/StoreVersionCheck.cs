using System;
using System.Collections;
using TankTyrant.Presentation.Game;
using UnityEngine;
using UnityEngine.Networking;

namespace TankTyrant.Presentation.Updates {
    /// <summary>Store builds cannot overwrite themselves, so store users take updates through the store. The running build asks the public server which version is live, and says so instead of playing on an outdated one.</summary>
    public sealed class StoreVersionCheck : MonoBehaviour
    {
        const float IntervalSeconds = 600f;

        [Serializable] sealed class Health { public string gameVersion; }

        string _live; // null = unknown, and unknown stays silent

        /// <summary>
        /// WebGL can report itself as mobile, and a web build has no store to send users to.
        /// </summary>
        static bool StoreBuild => Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer;

        /// <summary>AfterSceneLoad: the overlay reads localized text (GameText.Get), which is only safe once the first scene has loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // The check object is created only in mobile store players, never in the editor.
            if (Application.isEditor || !StoreBuild) return;
            var go = new GameObject("StoreVersionCheck");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<StoreVersionCheck>();
        }

        IEnumerator Start()
        {
            while (true)
            {
                using (var request = UnityWebRequest.Get($"{GameSettings.ServerUrl.TrimEnd('/')}/api/health"))
                {
                    request.timeout = 10;
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        var text = JsonUtility.FromJson<Health>(request.downloadHandler.text)?.gameVersion;
                        // An empty or unparseable answer keeps the previous live version, so a
                        // notice once shown is not withdrawn by a bad reply.
                        if (!string.IsNullOrEmpty(text)) _live = text;
                    }
                    // else keep the last answer: outdated stays outdated, a dropped connection is normal on a phone
                }
                // Realtime wait, so the ten-minute poll is not stretched or stopped by a changed
                // timeScale.
                yield return new WaitForSecondsRealtime(IntervalSeconds);
            }
        }

        /// <summary>
        /// Only a strictly newer live version counts, so a local build ahead of the server plays
        /// on.
        /// </summary>
        bool Outdated => !string.IsNullOrEmpty(_live) && SemVer.Compare(GameVersion.Full, _live) < 0;

        void OnGUI()
        {
            if (!Outdated || InMatch()) return;
            GUI.depth = -1000; // above the title screen, the match, and the other overlays — nothing here leaves this screen
            GUI.matrix = NeonGui.Matrix;
            float w = NeonGui.Width, h = NeonGui.Height;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.06f, 0.04f, 0.1f, 0.94f));
            var box = new Rect(w / 2 - 300, h / 2 - 110, 600, 220);
            UiKit.Draw(box, "panel");
            UiKit.Text(new Rect(box.x + 20, box.y + 24, box.width - 40, 40), GameText.Get("update.store_title"), 28, TextAnchor.MiddleCenter, UiKit.Gold);
            string storeName = GameText.Get(Application.platform == RuntimePlatform.IPhonePlayer ? "update.store_apple" : "update.store_google");
            GUI.Label(new Rect(box.x + 30, box.y + 74, box.width - 60, 70), storeName, new GUIStyle(NeonGui.Label) { wordWrap = true, alignment = TextAnchor.UpperCenter });
            // The overlay offers no way back to the game; the only button quits.
            if (UiKit.Button(new Rect(box.center.x - 110, box.yMax - 64, 220, 44), GameText.Get("update.store_quit"), UiKit.Kind.Primary, null, 18)) Application.Quit();
        }

        /// <summary>A running match owns the screen, so the notice waits; a match running in the background or as the title screen's attract does not count.</summary>
        static bool InMatch()
        {
            var match = UnityEngine.Object.FindAnyObjectByType<MatchController>();
            return match != null && !match.InBackground && !match.Attract;
        }
    }
}
