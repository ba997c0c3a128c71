/*
 * Enumerates champion placement sites and foe kinds, wild or champion.
 */
using System;
using VCC.Core;
using Random = UnityEngine.Random;

namespace VCC
{
    public enum ChampionPlace { BossAltars, StartTemple }
}

namespace VCC.Battle
{
    public enum FoeKind { Wild, Champion }
}
