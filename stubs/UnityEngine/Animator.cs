// Stand-in for the engine's Animator. No clip is sampled: it keeps the state each layer was told to
// play (every state counts as a 1 s clip, its time moving with Time.time × speed), the parameter
// values set on it and the layer weights; bones are the child transforms named after them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftUpperArm = 13, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; internal set; }
        public AnimatorControllerParameterType type { get; internal set; }
        public int nameHash => Animator.Hash(name);
        internal float value;
    }

    public struct AnimatorStateInfo
    {
        private readonly string _state;
        internal AnimatorStateInfo(string state, float normalizedTime) { _state = state; this.normalizedTime = normalizedTime; }
        public float normalizedTime { get; }
        public bool IsName(string name) => _state != null && _state == name;
    }

    public class Animator : Behaviour
    {
        private static readonly Dictionary<string, int> Hashes = new();
        private readonly List<AnimatorControllerParameter> _parameters = new();
        private readonly Dictionary<int, (string state, float seconds, float since)> _states = new();
        private readonly Dictionary<int, float> _weights = new();
        private float _speed = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public int layerCount => 1;
        public AnimatorControllerParameter[] parameters => _parameters.ToArray();

        /// <summary>Names get ids in the order they are first seen, as the engine's name hashes stand for names.</summary>
        internal static int Hash(string name)
        {
            if (!Hashes.TryGetValue(name ?? "", out int id)) Hashes[name ?? ""] = id = Hashes.Count + 1;
            return id;
        }

        public float speed
        {
            get => _speed;
            set
            {
                foreach (int layer in _states.Keys.ToArray()) _states[layer] = (_states[layer].state, Seconds(layer), Time.time);
                _speed = value;
            }
        }

        private float Seconds(int layer) =>
            _states.TryGetValue(layer, out var s) ? s.seconds + (Time.time - s.since) * _speed : 0f;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            _states[Math.Max(layer, 0)] = (stateName, float.IsInfinity(normalizedTime) ? 0f : normalizedTime, Time.time);

        /// <summary>Switches at once; the transition time is not modelled. The offset is in seconds.</summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            _states[Math.Max(layer, 0)] = (stateName, fixedTimeOffset, Time.time);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new(_states.TryGetValue(layerIndex, out var s) ? s.state : null, Seconds(layerIndex));

        public void SetLayerWeight(int layerIndex, float weight) => _weights[layerIndex] = weight;

        public void SetFloat(string name, float value) => Parameter(name, AnimatorControllerParameterType.Float).value = value;

        public void SetBool(int id, bool value)
        {
            string name = Hashes.FirstOrDefault(h => h.Value == id).Key;
            if (name != null) Parameter(name, AnimatorControllerParameterType.Bool).value = value ? 1f : 0f;
        }

        private AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type)
        {
            AnimatorControllerParameter p = _parameters.FirstOrDefault(x => x.name == name);
            if (p == null) _parameters.Add(p = new AnimatorControllerParameter { name = name, type = type });
            return p;
        }

        /// <summary>The transform below this one named after the bone (e.g. "Head"), or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string boneName = humanBoneId.ToString();
            return transform.SelfAndBelow(true).Skip(1).FirstOrDefault(t => t.name == boneName);
        }

        public bool isHuman => Enum.GetValues<HumanBodyBones>().Any(b => GetBoneTransform(b) != null);
    }
}
