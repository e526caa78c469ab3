/*
 * Two plain data holders: a request with kind, phase, token and spot lists, expected arrow count
 * and three flags, and a result with original and awarded tokens, a decimal total and a rule
 * reference.
 */
using System.Collections.Generic;

namespace ZenneRia
{
    public sealed class BW0300KrhAssistRequest
    {
        public BW0300KrhAssistKind Kind { get; set; }
        public BW0300KrhPhase Phase { get; set; }
        public List<string> OriginalTokens { get; set; }
        public List<int> SpotNumbers { get; set; }
        public int ExpectedArrows { get; set; }
        public bool Confirmed { get; set; }
        public bool OnlyThisIncident { get; set; }
        public bool FullFaceConfirmed { get; set; }

        public BW0300KrhAssistRequest()
        {
            // Both lists start empty, not null, so callers can add to them directly.
            OriginalTokens = new List<string>();
            SpotNumbers = new List<int>();
        }
    }

    public sealed class BW0300KrhAssistResult
    {
        public List<string> OriginalTokens { get; set; }
        public List<string> AwardedTokens { get; set; }
        public decimal Total { get; set; }
        public string RuleReference { get; set; }

        /// <summary>
        /// Unlike the request, this leaves both token lists and RuleReference null until they are
        /// set.
        /// </summary>
        public BW0300KrhAssistResult()
        {
        }
    }
}
