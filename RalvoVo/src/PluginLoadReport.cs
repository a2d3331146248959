/*
 * Collects problem messages in one static list shared process-wide; FlushTo logs each as a
 * warning, then empties it.
 */
using System.Collections.Generic;
using OBVERA.Core.Interfaces;

namespace RalvoVo
{
    public static class PluginLoadReport
    {
        private static readonly List<string> _problems = new();

        public static IReadOnlyList<string> Problems => _problems;

        internal static void Add(string message)
        {
            _problems.Add(message);
        }

        public static void FlushTo(ILoggingService logger)
        {
            foreach (var problem in _problems)
                logger.LogWarning(problem);

            // Clearing means a repeated flush logs nothing new, and Problems reads empty
            // afterwards.
            _problems.Clear();
        }
    }
}
