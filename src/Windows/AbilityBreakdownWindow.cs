using Dalamud.Interface.Windowing;
using System;

namespace RentaRia.Windows;

public partial class AbilityBreakdownWindow : Window, IDisposable
{
    private struct TimelineDeath
    {
        public float Ms;
        public string Killer;
        public string Ability;
    }

    private struct TimelineUse
    {
        public int TimeMs;
        public string AbilityId;
        public long Amount;
        public int Hits;
        public int Crits;
        public int DirectHits;
        public bool IsHealing;
        public bool IsPet;
    }
}
