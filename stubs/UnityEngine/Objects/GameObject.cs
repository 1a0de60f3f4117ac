// Stand-in for the engine: GameObject, holding a Transform and components, active or not.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject in creation order; Find and the host walk it.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                var parent = transform.parent;
                return _activeSelf && !Destroyed && (ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>A MonoBehaviour on an active object gets Awake and then OnEnable before this returns.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = Attach((T)Activator.CreateInstance(typeof(T), true));
            if (component is MonoBehaviour behaviour) behaviour.Register();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) return t;
            return default;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            SyncTree();
        }

        private T Attach<T>(T component) where T : Component
        {
            component.Owner = this;
            Components.Add(component);
            return component;
        }

        internal void CollectInChildren<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) into.Add(t);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.CollectInChildren(into, includeInactive);
        }

        /// <summary>After a change of activity here or above: each behaviour below gets the messages it is owed.</summary>
        internal void SyncTree()
        {
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour b) b.Sync();
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.SyncTree();
        }

        /// <summary>Children first go with it; each behaviour gets OnDisable and OnDestroy as it leaves.</summary>
        internal override void DestroyNow()
        {
            if (Destroyed) return;
            while (transform.childCount > 0) transform.GetChild(transform.childCount - 1).gameObject.DestroyNow();
            foreach (var c in Components.ToArray())
                if (c != transform) c.DestroyNow();
            transform.DetachFromParent();
            transform.Destroyed = true;
            Destroyed = true;
            All.Remove(this);
        }
    }
}
