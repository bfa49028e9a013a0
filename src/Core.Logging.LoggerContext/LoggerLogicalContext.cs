/*
 * Keeps string values per asynchronous flow in one dictionary held through AsyncLocal. Get returns
 * null for a missing key or before any Set.
 */
using System.Collections.Generic;
using System.Threading;

namespace Core.Logging.LoggerContext
{
    public static class LoggerLogicalContext
    {
        private static readonly AsyncLocal<Dictionary<string, string>> Values = new AsyncLocal<Dictionary<string, string>>();

        public static void Set(string key, string value)
        {
            // A dictionary created here stays with this flow, while an inherited one is changed in
            // place, so callers see the writes.
            if (Values.Value == null)
                Values.Value = new Dictionary<string, string>();
            Values.Value[key] = value;
        }

        public static string Get(string key)
        {
            string value;
            return Values.Value != null && Values.Value.TryGetValue(key, out value) ? value : null;
        }
    }
}
