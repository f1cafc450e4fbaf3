// Stand-in for the BepInEx 5 mod loader (BepInEx.dll), logging part: only the members this plugin and its host call. Not BepInEx's code.
using System;

namespace BepInEx.Logging
{
    // A named log source. Every message goes to Console.Out as one line.
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        // Prints "[Level  :Source] data", with the level padded to 7 characters.
        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data);
        }
    }
}
