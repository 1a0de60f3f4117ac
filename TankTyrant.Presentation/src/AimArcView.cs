using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The aiming range round the local tank's cannon while it aims: a dotted arc over the angles
    /// the tank can reach, a bright mark on the aim, and a gold mark where this turn's shot went.
    /// Angles are world degrees (the hull's tilt already in them).
    /// </summary>
    public sealed class AimArcView
    {
        const int Order = 36;
        /// <summary>One dot every this many degrees of the range.</summary>
        const float DotStep = 6f;

        readonly Transform _parent;
        readonly List<SpriteRenderer> _dots = new List<SpriteRenderer>();
        SpriteRenderer _aim, _shot;

        public AimArcView(Transform parent) { _parent = parent; }

        public void Show(Vector2 pivot, float radius, float minAngle, float maxAngle, float aim, float tilt, float? shotAim)
        {
            if (_aim == null)
            {
                _aim = SpriteFactory.Create("AimArcAim", _parent, SpriteFactory.Circle, new Color(1f, 1f, 1f, 0.95f), Order + 1);
                _shot = SpriteFactory.Create("AimArcShot", _parent, SpriteFactory.Circle, new Color(1f, 0.82f, 0.2f, 0.9f), Order);
            }
            // A tank facing left gives min above max; the arc is the same either way.
            float from = Mathf.Min(minAngle, maxAngle), to = Mathf.Max(minAngle, maxAngle);
            int count = Mathf.Max(2, Mathf.CeilToInt((to - from) / DotStep) + 1);
            for (int i = 0; i < count; i++)
            {
                if (i >= _dots.Count)
                    _dots.Add(SpriteFactory.Create("AimArcDot", _parent, SpriteFactory.Circle, Color.white, Order));
                Place(_dots[i], pivot, radius, Mathf.Lerp(from, to, i / (count - 1f)), 1.6f);
                _dots[i].color = new Color(1f, 1f, 1f, 0.35f);
                _dots[i].enabled = true;
            }
            for (int i = count; i < _dots.Count; i++) _dots[i].enabled = false;
            Place(_aim, pivot, radius, aim, 3.4f);
            _aim.enabled = true;
            _shot.enabled = shotAim.HasValue;
            if (shotAim.HasValue) Place(_shot, pivot, radius, shotAim.Value, 2.6f);
        }

        public void Hide()
        {
            foreach (SpriteRenderer dot in _dots) dot.enabled = false;
            if (_aim == null) return;
            _aim.enabled = false;
            _shot.enabled = false;
        }

        static void Place(SpriteRenderer sr, Vector2 pivot, float radius, float degrees, float size)
        {
            float a = degrees * Mathf.Deg2Rad;
            sr.transform.position = pivot + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            sr.transform.localScale = Vector3.one * size;
        }
    }
}
