using System.Collections.Generic;

namespace Framework
{
    /// <summary>The program's usage log: how often each counted action was taken in this run.</summary>
    public static class Log
    {
        private static readonly Dictionary<string, int> counters = new Dictionary<string, int>();

        /// <summary>Counts one more use of the named action.</summary>
        public static void IncrementCounter(string name)
        {
            lock (counters)
            {
                counters.TryGetValue(name, out int count);
                counters[name] = count + 1;
            }
        }
    }
}
