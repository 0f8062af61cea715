/*
 * Item match states: unmatched, matched exactly, matched fuzzily, or new.
 */
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace AIPurchaseEntry.Models
{
    public enum MatchStatus
    {
        Unmatched,
        ExactMatch,
        FuzzyMatch,
        NewItem
    }
}
