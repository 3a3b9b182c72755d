// Stand-in for UnityEngine (Unity engine): Animation and AnimationState: the playing clip and state values kept, nothing animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class AnimationState
    {
        public string name;
        public float speed = 1f, time;
        public bool enabled;
    }

    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        public WrapMode wrapMode;
        public AnimationState this[string name]
        {
            get { AnimationState s; if (!states.TryGetValue(name, out s)) states[name] = s = new AnimationState { name = name }; return s; }
        }
        // Plays the named clip alone, as Unity does.
        public bool Play(string animation)
        {
            foreach (AnimationState s in states.Values) s.enabled = false;
            this[animation].enabled = true;
            return true;
        }
    }
}
