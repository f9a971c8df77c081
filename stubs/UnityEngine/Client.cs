// Stand-in host state for the Unity engine: what one game client's engine holds. Several clients
// share one process, so the host makes one current before it runs that client's frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Client
    {
        public static Client current = new Client();
        /// <summary>
        /// The live objects of this client's scene, as Resources.FindObjectsOfTypeAll sees them.
        /// </summary>
        public readonly List<Object> objects = new List<Object>();
        public readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        /// <summary>
        /// The keys held in the previous frame; the host copies keys here after each frame.
        /// </summary>
        public readonly HashSet<KeyCode> keysBefore = new HashSet<KeyCode>();
        /// <summary>
        /// The mouse in GUI coordinates (y down), and whether its button is held.
        /// </summary>
        public Vector2 mouse;
        public bool mouseHeld;
        public readonly List<MicrophoneDevice> microphones = new List<MicrophoneDevice>();
        /// <summary>
        /// The running recordings by device name.
        /// </summary>
        public readonly Dictionary<string, AudioClip> recordings = new Dictionary<string, AudioClip>();
        /// <summary>
        /// What the GUI calls drew in the current frame.
        /// </summary>
        public readonly List<GuiCall> drawn = new List<GuiCall>();
    }

    public sealed class MicrophoneDevice
    {
        public string name;
        public int channels = 1;
        /// <summary>
        /// The sound spoken into the device: the sample at a session time for a channel.
        /// </summary>
        public Func<float, int, float> sound;
    }

    public sealed class GuiCall
    {
        public string what;
        public Rect where;
        public string text;
    }
}
