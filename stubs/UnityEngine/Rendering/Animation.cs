// Stand-in for UnityEngine's Animator, AnimationClip and AnimationCurve: the Animator is a marker the
// animation stand-ins sit beside; a clip is a named length; a curve interpolates between its keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
    }

    public partial class AnimationClip : Object
    {
        /// <summary>Seconds; set by whoever loads or builds the clip.</summary>
        public float length { get; set; }
        public bool isLooping { get; set; }
    }

    [System.Serializable]
    public partial class AnimationCurve
    {
        private readonly List<(float time, float value, float inTangent, float outTangent)> m_Keys = new();

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var curve = new AnimationCurve();
            curve.m_Keys.Add((timeStart, valueStart, 0f, 0f));
            if (timeEnd != timeStart) curve.m_Keys.Add((timeEnd, valueEnd, 0f, 0f));
            return curve;
        }

        /// <summary>Cubic Hermite between the neighbouring keys; held at the first/last key outside them.</summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            var a = m_Keys[i - 1];
            var b = m_Keys[i];
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent
                 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }
}
