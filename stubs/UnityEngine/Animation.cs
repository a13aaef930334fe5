// Stand-in for the Unity engine's animation: a humanoid Animator over child transforms named after
// HumanBodyBones, blank clips (a name and a length) whose playing advances state time while the
// bones keep their pose, and terrain heights from a plain array.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Unity's numeric values: scripts index arrays with them.</summary>
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2 }

    public struct Keyframe
    {
        public float time;
        public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class Motion : Object { }

    /// <summary>A blank clip: a name and a length (the host sets the length of the clips it makes).</summary>
    public sealed class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public struct AnimationInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<KeyValuePair<string, AnimationClip>> states = new List<KeyValuePair<string, AnimationClip>>();

        internal AnimationClip Find(string name)
        {
            foreach (var s in states)
                if (s.Key == name) return s.Value;
            return null;
        }
    }

    /// <summary>Clips by name; the stand-in's Animator plays them as states of those names, the first as the default state.</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public AnimationClip this[string name]
        {
            get { return Find(name); }
            set
            {
                states.RemoveAll(s => s.Key == name);
                states.Add(new KeyValuePair<string, AnimationClip>(name, value));
            }
        }
    }

    public sealed class Animator : Behaviour
    {
        RuntimeAnimatorController m_Controller;
        string m_State;
        AnimationClip m_Clip;
        float m_StateTime;

        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return m_Controller; }
            set
            {
                m_Controller = value;
                m_State = null;
                m_Clip = null;
                m_StateTime = 0;
                if (value != null && value.states.Count > 0) Play(value.states[0].Key);
            }
        }

        /// <summary>Humanoid when the object has child transforms named after HumanBodyBones.</summary>
        public bool isHuman { get { return GetBoneTransform(HumanBodyBones.Hips) != null; } }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) { return Find(transform, humanBoneId.ToString()); }

        static Transform Find(Transform t, string name)
        {
            foreach (Transform c in t.children)
            {
                if (c.name == name) return c;
                Transform found = Find(c, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The body's pivot: the hips projected to the ground.</summary>
        public Vector3 pivotPosition
        {
            get
            {
                Transform hips = GetBoneTransform(HumanBodyBones.Hips);
                Vector3 p = hips == null ? transform.position : hips.position;
                return new Vector3(p.x, 0, p.z);
            }
        }

        public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }

        /// <summary>Plays a state ("" for the current one) from a normalized time; without one, from its start unless already playing.</summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (stateName == "") stateName = m_State;
            AnimationClip clip = m_Controller == null || stateName == null ? null : m_Controller.Find(stateName);
            if (clip == null)
            {
                Debug.LogWarning("Animator.GotoState: State could not be found");
                return;
            }
            bool same = stateName == m_State;
            m_State = stateName;
            m_Clip = clip;
            if (!float.IsNegativeInfinity(normalizedTime)) m_StateTime = normalizedTime * clip.length;
            else if (!same) m_StateTime = 0;
        }

        /// <summary>Advances the current state by deltaTime times speed.</summary>
        public void Update(float deltaTime)
        {
            if (m_Clip != null) m_StateTime += deltaTime * speed;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (m_Clip == null) return new AnimatorStateInfo();
            return new AnimatorStateInfo { normalizedTime = m_StateTime / m_Clip.length, length = m_Clip.length };
        }

        public AnimationInfo[] GetCurrentAnimationClipState(int layerIndex)
        {
            if (m_Clip == null) return new AnimationInfo[0];
            return new[] { new AnimationInfo { clip = m_Clip, weight = 1f } };
        }
    }

    public sealed class TerrainData : Object
    {
        float[,] m_Heights = new float[1, 1];

        public int heightmapResolution { get; set; } = 1;
        public Vector3 heightmapScale { get; set; } = Vector3.one;

        /// <summary>Heights in [0, 1] of the samples [y, x], from (xBase, yBase).</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int res = heightmapResolution;
            if (m_Heights.GetLength(0) != res) m_Heights = new float[res, res];
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    m_Heights[yBase + y, xBase + x] = heights[y, x];
        }

        public float GetHeight(int x, int y) { return m_Heights[y, x] * heightmapScale.y; }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }
}
