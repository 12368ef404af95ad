// Stand-in for UnityEngine's AnimationClip curves (SetCurve): a clip keeps the curves bound to the active
// state of the objects under the animated one ("m_IsActive" of a GameObject at a relative path), and
// poses them at a time, as Unity's animation does when a panel's show or hide clip turns a child on or off.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimationClip
    {
        private readonly List<(string path, AnimationCurve curve)> m_ActiveCurves = new();

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (type != typeof(GameObject) || propertyName != "m_IsActive")
                throw new NotSupportedException($"only GameObject m_IsActive curves are posed, not {type?.Name}.{propertyName}");
            m_ActiveCurves.RemoveAll(c => c.path == relativePath);
            if (curve != null) m_ActiveCurves.Add((relativePath ?? "", curve));
        }

        /// <summary>Sets the bound objects under root active or not from the curves' values at time.</summary>
        public void SamplePose(GameObject root, float time)
        {
            foreach (var (path, curve) in m_ActiveCurves)
            {
                var target = path.Length == 0 ? root.transform : root.transform.Find(path);
                if (target != null) target.gameObject.SetActive(curve.Evaluate(time) > 0.5f);
            }
        }
    }
}
