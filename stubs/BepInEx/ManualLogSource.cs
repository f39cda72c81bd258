// Stand-in for the BepInEx mod loader (namespace BepInEx.Logging): a named log source that
// writes its messages to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        internal string SourceName { get; }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info:" + SourceName + "] " + data);
        }
    }
}
