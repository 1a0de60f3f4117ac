// Stand-in for the engine: Component, Behaviour and MonoBehaviour with its messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;

        public override string name
        {
            get => Owner?.name;
            set { if (Owner != null) Owner.name = value; }
        }

        public T GetComponent<T>() => Owner.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Owner.CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            Destroyed = true;
            Owner?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Off, a behaviour gets no Update, LateUpdate or OnGUI; turning it on or off sends OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                (this as MonoBehaviour)?.Sync();
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && Owner != null && Owner.activeInHierarchy;
    }

    /// <summary>
    /// The game's scripts. Their message methods (private or public) are found by name, as the engine
    /// finds them, and called by the host's frame loop (Host/EngineHost.cs).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>Every registered behaviour in creation order; the host walks it each frame.</summary>
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();

        private static readonly Dictionary<Type, MethodInfo[]> MessageCache = new Dictionary<Type, MethodInfo[]>();

        internal enum Msg { Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnGUI, OnDestroy, OnApplicationQuit, OnApplicationFocus, OnApplicationPause }

        private MethodInfo[] _messages;
        private bool _awoken, _onEnabled;
        internal bool Started;
        internal int GuiDepth;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);

        internal bool Has(Msg m) => _messages[(int)m] != null;

        /// <summary>Calls a message if the script has it; an exception from the game's code goes on to the host.</summary>
        internal object Send(Msg m, params object[] args)
        {
            var method = _messages[(int)m];
            if (method == null) return null;
            try
            {
                return method.Invoke(this, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal void Register()
        {
            _messages = FindMessages(GetType());
            All.Add(this);
            Sync();
        }

        /// <summary>Awake once the object is first active, then OnEnable/OnDisable as enabled and active change.</summary>
        internal void Sync()
        {
            if (Destroyed || _messages == null) return;
            bool active = Owner.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Send(Msg.Awake);
                if (Destroyed) return;
                active = Owner.activeInHierarchy;
            }
            bool want = active && enabled;
            if (want && !_onEnabled)
            {
                _onEnabled = true;
                Send(Msg.OnEnable);
            }
            else if (!want && _onEnabled)
            {
                _onEnabled = false;
                Send(Msg.OnDisable);
            }
            if (!active) Coroutine.StopAll(this);
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (_onEnabled)
            {
                _onEnabled = false;
                Send(Msg.OnDisable);
            }
            if (_awoken) Send(Msg.OnDestroy);
            Coroutine.StopAll(this);
            All.Remove(this);
            base.DestroyNow();
        }

        private static MethodInfo[] FindMessages(Type type)
        {
            if (MessageCache.TryGetValue(type, out var found)) return found;
            var names = Enum.GetNames(typeof(Msg));
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var args = i >= (int)Msg.OnApplicationFocus ? new[] { typeof(bool) } : Type.EmptyTypes;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            }
            return MessageCache[type] = found;
        }
    }
}
