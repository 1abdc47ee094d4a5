// Stand-in for Unity's UnityEngine.InputLegacyModule: the stand-in game fills KeysDown with the
// keys, by Unity's key names, that are down in the current frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        public static HashSet<string> KeysDown { get; } = new();

        public static bool GetKeyDown(string name) => KeysDown.Contains(name);

        public static bool GetKey(string name) => KeysDown.Contains(name);
    }
}
