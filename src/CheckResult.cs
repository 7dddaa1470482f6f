/*
 * Collects one line per checked part, and Ready stays true only while every outcome passed to Add
 * was true.
 */
using System.Collections.Generic;

namespace StarDlc
{
    public sealed class CheckResult
    {
        public bool Ready { get; private set; } = true;
        public List<string> Messages { get; } = new List<string>();

        internal void Add(bool ok, string part, string problem)
        {
            Ready &= ok;
            Messages.Add(part + ": " + (ok ? "в порядке" : problem));
        }
    }
}
