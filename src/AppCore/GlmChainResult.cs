/*
 * Holds one page's outcome in public fields (flags, counters, rows and ink measures) with no logic
 * of its own; callers set and read them directly.
 */
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    public sealed class GlmChainResult
    {
        public int Page;
        public bool Ok;
        public bool Cached;
        public bool Hallucinated;
        public bool Suspicious;
        public bool Offline;
        public bool Quota;
        /// <summary>
        /// Rows starts null until assigned.
        /// </summary>
        public List<string[]> Rows;
        public int HttpCalls;
        public int Tokens;
        /// <summary>
        /// Note and Error start empty, not null.
        /// </summary>
        public string Note = "";
        public string Error = "";
        public int UserCuts;
        public int Cols;
        public bool ColShort;
        public double PageInk;
        public double RegionInk;
    }
}
