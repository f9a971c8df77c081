// Stand-in for Unity's Input, KeyCode and Time: keys held by the current client, and the
// session's one clock.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        L = 108,
        M = 109,
        V = 118
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return Client.current.keys.Contains(key);
        }

        /// <summary>
        /// True only in the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return Client.current.keys.Contains(key) && !Client.current.keysBefore.Contains(key);
        }
    }

    public static class Time
    {
        public static float unscaledTime;
        public static int frameCount;
    }
}
