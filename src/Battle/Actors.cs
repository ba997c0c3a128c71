/*
 * Declares the two battle sides and HitResult, which records whether a hit landed, damage dealt,
 * effectiveness, verdict and crit.
 */
using System;
using VCC.Core;
using static ItemDrop.ItemData;
using Random = UnityEngine.Random;

namespace VCC.Battle
{
    public enum Side { Mine, Wild }

    public struct HitResult
    {
        public bool Landed;
        public float Dealt;
        public float Effectiveness;
        public Verdict Verdict;
        public bool Crit;
    }
}
