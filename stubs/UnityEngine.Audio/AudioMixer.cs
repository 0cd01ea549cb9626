// Stand-in for Unity's UnityEngine.Audio mixer assets: a mixer keeps its exposed parameters; nothing is mixed, so a
// snapshot transition does nothing.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        internal AudioMixer() { }

        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }

        // Every parameter the game names is exposed: one never set reads 0 dB.
        public bool GetFloat(string name, out float value)
        {
            parameters.TryGetValue(name, out value);
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { }
    }

    public class AudioMixerSnapshot : Object
    {
        internal AudioMixerSnapshot() { }

        public void TransitionTo(float timeToReach) { }
    }
}
