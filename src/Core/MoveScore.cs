/*
 * Holds one move's evaluation: usable, heal and prioritized flags, expected value and
 * effectiveness.
 */
using System;
using VCC.Catching;
using static ItemDrop.ItemData;
using Random = UnityEngine.Random;

namespace VCC.Core
{
    public struct MoveScore
    {
        public bool Usable;
        public bool Heal;
        public bool Prioritized;
        public float Expected;
        public float Effectiveness;
    }
}
