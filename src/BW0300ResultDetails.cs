/*
 * Serializable holder for a result's detail data: an entry flag, an arrow-token list created
 * empty, and two counters.
 */
using System.Collections.Generic;

namespace ZenneRia
{
    [System.Serializable]
    public sealed class BW0300ResultDetails
    {
        public bool DetailsEntered { get; set; }
        public List<string> ArrowTokens { get; set; }
        public int InnerHits { get; set; }
        public int Mouchen { get; set; }
        public BW0300ResultDetails() { ArrowTokens = new List<string>(); }
    }
}
