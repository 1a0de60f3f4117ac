// Stand-in for the engine: the base of every engine object, with deferred Destroy and "destroyed equals null".
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [System.Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    /// <summary>
    /// A destroyed object compares equal to null (==, != and the bool conversion), as the game's
    /// null checks expect; `is null`, `?.` and `??` see only the reference, as they do in the engine.
    /// </summary>
    public class Object
    {
        private static int _lastId;
        private static readonly List<Object> PendingDestroy = new List<Object>();

        private readonly int _id = Interlocked.Increment(ref _lastId);
        internal bool Destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Takes effect at the end of the frame: until then the object stays usable.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj) || PendingDestroy.Contains(obj)) return;
            PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsAlive(obj)) obj.DestroyNow();
        }

        /// <summary>There are no scenes to unload, so every object already lives until destroyed.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>The first live object of that type in an active GameObject, in creation order.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) return g;
                foreach (var c in go.Components)
                    if (c is T t && !c.Destroyed) return t;
            }
            return null;
        }

        /// <summary>Runs the destroys asked for during the frame (the host calls it at the frame's end).</summary>
        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (IsAlive(obj)) obj.DestroyNow();
            }
        }

        internal static void ClearPending() => PendingDestroy.Clear();

        /// <summary>Components and GameObjects send their messages and leave the hierarchy here.</summary>
        internal virtual void DestroyNow() => Destroyed = true;

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x), yNull = !IsAlive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        /// <summary>By reference, so lists and dictionaries of objects keep destroyed ones apart.</summary>
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && !IsAlive(this);

        public override int GetHashCode() => _id;
    }
}
