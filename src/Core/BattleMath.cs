using System;
using System.Collections.Generic;

namespace VCC.Core
{
    /// <summary>Damage and move math over the ten damage types, indexed Blunt..Spirit.</summary>
    public static class BattleMath
    {
        public const int Types = 10;
        public const int Blunt = 0, Slash = 1, Pierce = 2, Chop = 3, Pickaxe = 4,
            Fire = 5, Frost = 6, Lightning = 7, Poison = 8, Spirit = 9;

        /// <summary>Share of a creature's best hit that a tackle deals.</summary>
        public const float TackleShare = 0.6f;

        public static readonly string[] TypeNames =
            { "Blunt", "Slash", "Pierce", "Chop", "Pickaxe", "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        /// <summary>Damage types that hurt over time.</summary>
        public static bool IsDot(int type) => type == Fire || type == Poison || type == Spirit;

        /// <summary>Damage multiplier for a damage-modifier value.</summary>
        public static float ModMult(int mod)
        {
            switch (mod)
            {
                case 1: return 0.5f;
                case 2: return 1.5f;
                case 3: case 4: return 0f;
                case 5: return 0.25f;
                case 6: return 2f;
                case 7: return 0.75f;
                case 8: return 1.25f;
                default: return 1f;
            }
        }

        public static float Total(float[] d)
        {
            if (d == null) return 0f;
            float sum = 0f;
            foreach (float v in d) sum += Math.Max(0f, v);
            return sum;
        }

        /// <summary>Index of the largest positive damage; -1 when there is none.</summary>
        public static int PrimaryType(float[] d)
        {
            int best = -1;
            float top = 0f;
            if (d == null) return best;
            for (int i = 0; i < d.Length; i++)
                if (d[i] > top) { top = d[i]; best = i; }
            return best;
        }

        public static float DotShare(float[] d)
        {
            float total = Total(d);
            if (total <= 0f) return 0f;
            // Reads the three damage-over-time slots directly, so the array needs at least ten
            // entries when any damage is positive.
            return (Math.Max(0f, d[Fire]) + Math.Max(0f, d[Poison]) + Math.Max(0f, d[Spirit])) / total;
        }

        /// <summary>Damage-weighted average of the target's modifiers; 1 when there is no damage.</summary>
        public static float Effectiveness(float[] d, int[] mods)
        {
            float total = Total(d);
            // Example: 10 Slash plus 10 Fire against a target taking double Fire (mod 6) gives (10
            // + 20) / 20 = 1.5, which is SuperEffective.
            if (total <= 0f) return 1f;
            float sum = 0f;
            for (int i = 0; i < d.Length; i++)
                sum += Math.Max(0f, d[i]) * (mods != null && i < mods.Length ? ModMult(mods[i]) : 1f);
            return sum / total;
        }

        public static Verdict VerdictOf(float effectiveness)
        {
            // A small tolerance, so float noise from fully immune types still reads as no effect.
            if (effectiveness <= 0.001f) return Verdict.NoEffect;
            if (effectiveness < 0.6f) return Verdict.NotVeryEffective;
            if (effectiveness < 0.9f) return Verdict.Resisted;
            if (effectiveness <= 1.15f) return Verdict.Normal;
            if (effectiveness < 1.4f) return Verdict.Effective;
            return Verdict.SuperEffective;
        }

        /// <summary>+50% damage per star.</summary>
        public static float StarFactor(int stars) => 1f + 0.5f * Math.Max(0, stars);

        /// <summary>Share of the target's bar a hit takes: between min and max,
        /// rising smoothly with the raw damage against the target's max HP.</summary>
        public static float HitFraction(float raw, float targetMaxHp, float scale, float min, float max)
        {
            if (targetMaxHp <= 0f || raw <= 0f) return 0f;
            min = Clamp(min, 0f, 1f);
            // Raises max to at least min, so the range is never inverted.
            max = Clamp(Math.Max(min, max), 0f, 1f);
            float x = raw * Math.Max(0f, scale) / targetMaxHp;
            // Example: raw 25 against 100 max HP at scale 1 gives x = 0.25, so 1 - e^-1 ≈ 0.632.
            // With min 0.1 and max 0.5 the result is about 0.353.
            return min + (max - min) * (1f - (float)Math.Exp(-x / 0.25f));
        }

        /// <summary>A move's share, scaled from the creature's best move and never
        /// below half the minimum.</summary>
        public static float MoveFraction(float raw, float bestRaw, float targetMaxHp, float scale, float min, float max)
        {
            if (raw <= 0f || targetMaxHp <= 0f) return 0f;
            // A move stronger than the stated best becomes the new best, so the ratio never
            // exceeds 1.
            bestRaw = Math.Max(bestRaw, raw);
            float top = HitFraction(bestRaw, targetMaxHp, scale, min, max);
            float ratio = bestRaw > 0f ? raw / bestRaw : 1f;
            // A move at half the best power gets 0.5^0.8 ≈ 0.574 of the top share, but never less
            // than half of min.
            return Math.Max(Clamp(min, 0f, 1f) * 0.5f, top * (float)Math.Pow(ratio, 0.8));
        }

        public static float TacklePower(float ownBest, float maxHealth, float animalHit)
            => ownBest > 0f ? ownBest * TackleShare : Math.Max(Math.Max(5f, maxHealth * 0.15f), animalHit);

        public static float DamageFactor(float frac, float targetMaxHp, float totalDamage, float vanillaFactor)
        {
            if (totalDamage <= 0f || vanillaFactor <= 0f) return 0f;
            // This is the multiplier that makes the game's own damage land on the wanted share.
            // Example: share 0.3 of 200 HP with 40 total damage at factor 1 gives 1.5.
            return frac * targetMaxHp / totalDamage / vanillaFactor;
        }

        public static float Speed(float speed, float slow = 1f) => Math.Max(0.1f, speed) * Clamp(slow, 0.1f, 2f);

        /// <summary>
        /// Armor 60 halves damage, and 180 leaves a quarter. No amount of armor reaches zero.
        /// </summary>
        public static float ArmorFactor(float armor) => armor <= 0f ? 1f : 1f - armor / (armor + 60f);

        public static float RunChance(float baseChance, float mySpeed, float theirSpeed, int attempts, bool boss)
        {
            // Without a known opponent speed, it counts as being twice as fast.
            float ratio = theirSpeed > 0f ? mySpeed / theirSpeed : 2f;
            // Example: base 0.5, speed ratio 1.5, one earlier attempt gives 0.5 + 0.125 + 0.15 =
            // 0.775. Against a boss that becomes 0.2325.
            float c = baseChance + 0.25f * (ratio - 1f) + 0.15f * Math.Max(0, attempts);
            if (boss) c *= 0.3f;
            // Escape always keeps at least a 10% chance.
            return Clamp(c, 0.1f, 1f);
        }

        public static int CooldownTurns(float aiAttackInterval, bool support)
        {
            // Math.Round rounds halves to even: interval 10 gives 2, interval 6 gives 2, and
            // interval 14 gives 4, which is capped to 3.
            int turns = aiAttackInterval <= 3f ? 0 : Math.Min(3, (int)Math.Round(aiAttackInterval / 4f));
            // Support moves always wait at least two turns.
            return support ? Math.Max(2, turns) : turns;
        }

        /// <summary>-1 when some damaging move is ready; otherwise the damaging move
        /// closest to ready (the weaker on a tie), to be treated as ready.</summary>
        public static int AlwaysReady(int[] cooldowns, float[] powers, bool[] damaging)
        {
            int pick = -1;
            for (int i = 0; i < cooldowns.Length; i++)
            {
                if (!damaging[i]) continue;
                // One ready damaging move is enough, so the search stops with no override.
                if (cooldowns[i] <= 0) return -1;
                if (pick < 0 || cooldowns[i] < cooldowns[pick]
                    || (cooldowns[i] == cooldowns[pick] && powers[i] < powers[pick]))
                    pick = i;
            }
            return pick;
        }

        public static int UnlockLevel(int index, int floor, int every)
            => Math.Max(1, floor) + Math.Max(0, index - 1) * Math.Max(0, every);

        /// <summary>The newest unlocked moves, at most `max`, always including a
        /// damaging one when any is unlocked.</summary>
        public static int[] ShownMoves(int[] unlockLevels, bool[] damaging, int level, int max = 4)
        {
            var unlocked = new List<int>();
            for (int i = 0; i < unlockLevels.Length; i++)
                if (unlockLevels[i] <= level) unlocked.Add(i);
            // Below every unlock level, the first move is still shown so there is always something
            // to use.
            if (unlocked.Count == 0 && unlockLevels.Length != 0) unlocked.Add(0);

            // When trimmed, this is a copy. When not trimmed, it is the unlocked list itself; a
            // non-damaging list then has no damaging move to add.
            var shown = unlocked.Count > max ? unlocked.GetRange(unlocked.Count - max, max) : unlocked;
            bool hasDamage = false;
            foreach (int i in shown)
                if (damaging[i]) { hasDamage = true; break; }
            if (!hasDamage)
            {
                for (int i = unlocked.Count - 1; i >= 0; i--)
                {
                    if (!damaging[unlocked[i]]) continue;
                    // Drops the oldest shown move to make room, keeping the count at max.
                    if (shown.Count >= max) shown.RemoveAt(0);
                    shown.Add(unlocked[i]);
                    // Keeps the shown moves in unlock order after the insert.
                    shown.Sort();
                    break;
                }
            }
            return shown.ToArray();
        }

        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }

    public struct BattleAction
    {
        public ActionKind Kind;
        public int Index;
        public string Target;

        public static BattleAction Of(ActionKind k, int index = 0, string target = null)
            => new BattleAction { Kind = k, Index = index, Target = target };
    }

    public static class BattleRules
    {
        public static int Priority(ActionKind k)
        {
            switch (k)
            {
                case ActionKind.Run: return 7;
                case ActionKind.Switch: return 6;
                case ActionKind.Salve: case ActionKind.Revive: case ActionKind.Orb: return 5;
                default: return 0;
            }
        }

        /// <summary>Whether my action acts before theirs. Higher priority first,
        /// then the faster; true ties resolve on the coin.</summary>
        public static bool AFirst(
            ActionKind a, ActionKind b, float speedA, float speedB, double coin)
        {
            int pa = Priority(a), pb = Priority(b);
            if (pa != pb) return pa > pb;
            // Speeds within 0.0001 count as equal, so float noise goes to the coin instead.
            if (Math.Abs(speedA - speedB) > 0.0001f) return speedA > speedB;
            return coin < 0.5;
        }

        /// <summary>Ends the battle, if it should end now. Caught, ran and won
        /// first; a faint forces a switch while a team member is left, else the
        /// battle is lost; at the turn cap it is a draw.</summary>
        public static Outcome Evaluate(bool caught, bool ran, bool wildDown, bool mineDown,
            bool teamLeft, int turn, int maxTurns)
        {
            // Order matters: a catch or escape in the same turn as a knockout takes precedence.
            if (caught) return Outcome.Caught;
            if (ran) return Outcome.Ran;
            if (wildDown) return Outcome.Won;
            if (mineDown) return teamLeft ? Outcome.ForcedSwitch : Outcome.Lost;
            if (maxTurns > 0 && turn >= maxTurns) return Outcome.Draw;
            return Outcome.Continue;
        }

        /// <summary>The wild creature's choice. With probability `skill` it picks the
        /// best move by expected value × type effectiveness (healing moves only when
        /// it is hurt); otherwise it picks uniformly among its usable moves. Heals
        /// while healthy are never picked — it never wastes a turn on a full bar.
        /// Ties resolve to the earlier move. Returns -1 when nothing is usable.</summary>
        public static int WildChoose(MoveScore[] moves, float selfHp, float skill,
            Func<double> rng)
        {
            if (moves == null || moves.Length == 0) return -1;

            int usable = 0;
            foreach (var m in moves)
                if (m.Usable && (!m.Heal || selfHp < 0.5f)) usable++;
            if (usable == 0) return -1;

            if (rng() > skill)
            {
                // Example: three usable moves with rng 0.7 give pick 2, the third usable move in
                // array order.
                int pick = (int)(rng() * usable);
                for (int i = 0; i < moves.Length; i++)
                {
                    if (!(moves[i].Usable && (!moves[i].Heal || selfHp < 0.5f))) continue;
                    if (pick-- == 0) return i;
                }
            }

            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 0; i < moves.Length; i++)
            {
                var m = moves[i];
                if (!m.Usable) continue;
                float s;
                if (m.Heal)
                {
                    if (selfHp >= 0.5f) continue;
                    // A heal at 20% health scores 1.2. It wins only over damaging moves scoring
                    // below that.
                    s = (1f - selfHp) * 1.5f;
                }
                else s = m.Expected * m.Effectiveness * (m.Prioritized ? 1.2f : 1f);
                // Strict greater-than keeps the earlier move on equal scores.
                if (s > bestScore) { bestScore = s; best = i; }
            }
            return best;
        }
    }

    /// <summary>The battle's own clock: how long each thing takes to happen, so
    /// lunges, recoils and HP bars are never still mid-flight when the text moves on.</summary>
    public static class BattleTimeline
    {
        /// <summary>Quiet time at the instant a fight begins.</summary>
        public const float Claim = 0.6f;

        /// <summary>The opening of the fight.</summary>
        public const float Intro = 1.6f;

        /// <summary>Sent-out line, before the transform/poof feedback.</summary>
        public const float Announce = 0.55f;

        /// <summary>Melee strike length; ranged holds the projectile in flight longer.</summary>
        public const float MeleeHit = 1.1f;

        public const float RangedHit = 1.3f;
        public const float MaxHit = 2.5f;
        public const float MinHit = 0.25f;

        /// <summary>Time the strike-effect line takes to be read.</summary>
        public const float AfterHit = 0.9f;

        /// <summary>Small beat so a knockout reads as a consequence of its hit.</summary>
        public const float FaintCheck = 0.35f;

        /// <summary>Switch-out VFX reads alone before the next line.</summary>
        public const float SwitchOut = 0.6f;

        public const float SwitchIn = 0.9f;

        /// <summary>The breathing gap at the end of a turn, where the updated HP bar
        /// settles before the next exchange.</summary>
        public const float EndTurn = 0.7f;

        /// <summary>Hold on the victory / defeat line before the battle closes.</summary>
        public const float Outro = 2f;

        /// <summary>Typing speed that play-speed is measured against — 70 characters
        /// a second at 1x.</summary>
        public const float TypeRate = 70f;

        /// <summary>How long a line of this length takes to type and then sit readable:
        /// the typewriter's own pace, plus a beat to notice, plus a little per letter.</summary>
        public static float ReadTime(int letters) => letters / TypeRate + 0.9f + 0.025f * letters;

        /// <summary>A wait under the player's chosen speed; speeds at or below 0.05
        /// fall back to 1x.</summary>
        public static float Scaled(float seconds, float speed)
            => seconds / (speed <= 0.05f ? 1f : speed);
    }

    /// <summary>Per-creature stat variation and bloodline growth.</summary>
    public static class BloodlineMath
    {
        public const int StatCount = 4;
        /// <summary>
        /// Each percent is stored as an unsigned byte: -5 is kept as 123, and percents outside
        /// -128..127 are clamped.
        /// </summary>
        const int Offset = 128;

        public static readonly string[] StatNames = { "Health", "Attack", "Armor", "Speed" };
        public static readonly string[] StatShort = { "HP", "Atk", "Arm", "Spd" };

        /// <summary>A stat by full or short name, any case; null when unknown.</summary>
        public static Stat? Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            for (int i = 0; i < StatCount; i++)
                if (string.Equals(StatNames[i], s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(StatShort[i], s, StringComparison.OrdinalIgnoreCase))
                    return (Stat)i;
            return null;
        }

        /// <summary>Four variation percents, one offset byte each, in one int.</summary>
        public static int Pack(int[] pct)
        {
            int packed = 0;
            for (int i = 0; i < StatCount; i++)
            {
                int v = pct != null && i < pct.Length ? pct[i] : 0;
                packed |= Math.Max(0, Math.Min(255, v + Offset)) << (8 * i);
            }
            return packed;
        }

        /// <summary>0 unpacks to no variation at all.</summary>
        public static int[] Unpack(int packed)
        {
            var pct = new int[StatCount];
            // Packed 0 means never set. Real zero variation packs to a nonzero value, so this
            // cannot hide a rolled result.
            if (packed == 0) return pct;
            for (int i = 0; i < StatCount; i++) pct[i] = ((packed >> (8 * i)) & 255) - Offset;
            return pct;
        }

        public static int[] Roll(Func<double> rng, int maxPct)
        {
            maxPct = Math.Max(0, Math.Min(100, maxPct));
            var pct = new int[StatCount];
            for (int i = 0; i < StatCount; i++)
                pct[i] = (int)Math.Floor(rng() * (2 * maxPct + 1)) - maxPct;
            for (int i = 0; i < StatCount; i++)
                pct[i] = Math.Max(-maxPct, Math.Min(maxPct, pct[i]));
            return pct;
        }

        public static string Quality(int pct, int maxPct)
        {
            if (maxPct <= 0) return "fair";
            // Example: +8 out of a maximum of 10 is 0.8, which reads "great"; -4 of 10 is -0.4,
            // which reads "poor".
            double r = (double)pct / maxPct;
            if (r >= 0.7) return "great";
            if (r >= 0.3) return "good";
            if (r > -0.4) return "fair";
            return "poor";
        }

        public static float Growth(Stat s, Stat? up, Stat? down, float strength)
        {
            // Capped at 0.95, so a lowered stat never drops to zero or below.
            strength = Math.Max(0f, Math.Min(0.95f, strength));
            if (up.HasValue && up.Value == s) return 1f + strength;
            if (down.HasValue && down.Value == s) return 1f - strength;
            return 1f;
        }

        public static float Mult(int level, int floor, float perLevel, float growth, int varPct, float shinyMult = 1f)
        {
            if (level <= 0) return 1f;
            int above = Math.Max(0, level - Math.Max(1, floor));
            // Example: level 12, floor 2, 0.1 per level, growth 1.2, +5% variation gives (1 + 0.1
            // × 10 × 1.2) × 1.05 = 2.31.
            return (1f + Math.Max(0f, perLevel) * above * Math.Max(0f, growth))
                * (1f + varPct / 100f) * Math.Max(0f, shinyMult);
        }

        public static float Armor(float baseArmor, int level, int floor, float perLevel, float growth, int varPct)
        {
            int above = level <= 0 ? 0 : Math.Max(0, level - Math.Max(1, floor));
            float armor = Math.Max(0f, baseArmor) + Math.Max(0f, perLevel) * above * Math.Max(0f, growth);
            return Math.Max(0f, armor * (1f + varPct / 100f));
        }

        public static float SpeedMult(int level, int floor, float perLevel, float growth, int varPct, float maxBonus)
        {
            int above = level <= 0 ? 0 : Math.Max(0, level - Math.Max(1, floor));
            // The level bonus is capped by maxBonus before variation scales it.
            float bonus = Math.Min(Math.Max(0f, maxBonus), Math.Max(0f, perLevel) * above * Math.Max(0f, growth));
            return (1f + bonus) * (1f + varPct / 100f);
        }

        /// <summary>Keeps one parent's bloodline (either, evenly) with `keepChance`,
        /// else a random one.</summary>
        public static int InheritBloodline(int a, int b, float keepChance, Func<double> rng, Func<int> pickRandom)
        {
            // Draws a second roll only when the bloodline is kept.
            if (rng() < keepChance) return rng() < 0.5 ? a : b;
            return pickRandom();
        }

        /// <summary>The parents' average per stat, plus a jitter, within ±maxPct.</summary>
        public static int[] InheritVariation(int[] a, int[] b, Func<double> rng, int jitter, int maxPct)
        {
            var pct = new int[StatCount];
            for (int i = 0; i < StatCount; i++)
            {
                double avg = ((a != null && i < a.Length ? a[i] : 0) + (b != null && i < b.Length ? b[i] : 0)) / 2d;
                // Example: jitter 3 adds a whole number in -3..3 to the rounded parent average.
                int j = (int)Math.Floor(rng() * (2 * jitter + 1)) - jitter;
                pct[i] = Math.Max(-maxPct, Math.Min(maxPct, (int)Math.Round(avg) + j));
            }
            return pct;
        }

        /// <summary>A generator seeded from a string's FNV-1a hash.</summary>
        public static Func<double> SeededFrom(string s)
        {
            // These are the 32-bit FNV offset basis and prime. The same string always gives the
            // same sequence, and null hashes like an empty string.
            int hash = unchecked((int)2166136261);
            foreach (char ch in s ?? "") hash = unchecked((hash ^ ch) * 16777619);
            return new Random(hash).NextDouble;
        }
    }

    /// <summary>Catch chance from the target's state and the orb used.</summary>
    public static class CatchMath
    {
        /// <summary>A hard capture is never certain.</summary>
        public const float MaxChance = 0.95f;

        /// <summary>Multiplier for each tier the orb is below the creature.</summary>
        public const float GapPenalty = 0.35f;

        /// <summary>A sleeping creature is the easiest possible catch.</summary>
        public const float SleepingBonus = 1.5f;

        /// <summary>Bonus for a staggered creature.</summary>
        public const float StaggeredBonus = 1.25f;

        /// <summary>Base rate × orb, less for a lower-tier orb, scaled by health,
        /// level and stars, raised by the creature's state and skill bonuses,
        /// clamped to 0..MaxChance.</summary>
        public static float Chance(CatchInput i)
        {
            float c = System.Math.Max(0f, i.BaseRate) * System.Math.Max(0f, i.OrbMultiplier);

            // A ball below the creature's tier taxes it: each whole tier
            // under cuts the catch rate to 35% by default.
            int under = i.CreatureTier - i.OrbTier;
            // Example: two tiers under multiplies the rate by 0.35² ≈ 0.1225.
            if (under > 0) c *= (float)System.Math.Pow(GapPenalty, under);

            c *= HealthFactor(i.HealthFraction);
            // Bosses skip the level penalty and use BossMultiplier instead.
            if (!i.Boss) c *= LevelFactor(i.Level, i.BandMin);
            c *= StarFactor(i.Stars);

            // These states do not stack; only the first one that applies counts. Stun does stack
            // on top of them.
            if (i.Sleeping) c *= SleepingBonus;
            else if (i.Unaware) c *= System.Math.Max(1f, i.UnawareMultiplier);
            else if (i.Staggered) c *= StaggeredBonus;

            if (i.Stunned) c *= 1f + System.Math.Max(0f, i.StunBonus);

            c *= 1f + System.Math.Max(0f, i.SkillBonus);
            if (i.Boss) c *= System.Math.Max(0f, i.BossMultiplier);
            c *= System.Math.Max(0f, i.GlobalMultiplier);

            // Garbage-in guard: a NaN rate would slip past min/max. Never catch on it.
            if (float.IsNaN(c)) return 0f;
            return System.Math.Min(MaxChance, System.Math.Max(0f, c));
        }

        /// <summary>1 at no health, falling to 1/3 at full health.</summary>
        public static float HealthFactor(float healthFraction)
        {
            float h = System.Math.Min(1f, System.Math.Max(0f, healthFraction));
            // Example: half health gives 1 - 2/3 × 0.5 ≈ 0.667.
            return 1f - 2f / 3f * h;
        }

        /// <summary>Loses 4% per level above the band's minimum, floored at 0.5.</summary>
        public static float LevelFactor(int level, int bandMin) =>
            System.Math.Max(0.5f,
                1f - 0.04f * System.Math.Max(0, level - bandMin));

        /// <summary>Stars make a catch harder: 0.75 for one star, 0.5 for two or more.</summary>
        public static float StarFactor(int stars)
            => stars <= 0 ? 1f : (stars == 1 ? 0.75f : 0.5f);
    }

    /// <summary>Timing of the capture animation: absorb, drop, settle, then the shakes.</summary>
    public static class CaptureTimeline
    {
        /// <summary>Checks in a capture; all must pass to catch.</summary>
        public const int Checks = 4;

        public const int MaxShakes = 3;
        public const float Absorb = 0.35f;
        public const float Drop = 0.45f;
        public const float Settle = 0.3f;
        public const float ShakeEvery = 0.8f;
        public const float ShakeLength = 0.45f;
        public const float ClickPause = 0.15f;
        public const float AfterSuccess = 1.1f;
        public const float AfterFail = 0.4f;

        /// <summary>When the ball lands after absorbing and dropping.</summary>
        public static float Landed => Absorb + Drop;

        /// <summary>
        /// 0.35 + 0.45 + 0.3 = 1.1 seconds before the first shake.
        /// </summary>
        public static float FirstShake => Absorb + Drop + Settle;

        public static float ShakeStart(int i) => FirstShake + i * ShakeEvery;

        /// <summary>When the result shows: after the shakes, plus the click on success.</summary>
        public static float Outcome(int shakes, bool success)
            => FirstShake + System.Math.Max(0, System.Math.Min(MaxShakes, shakes)) * ShakeEvery
                + (success ? ClickPause : 0f);

        public static float End(int shakes, bool success)
            => Outcome(shakes, success) + (success ? AfterSuccess : AfterFail);

        public static float Longest => End(MaxShakes, true);

        /// <summary>Each of the four checks passes on roll &lt; chance^(1/4), so all
        /// four passing is the chance itself. Returns the number that passed (0..4);
        /// an impossible catch draws no rolls.</summary>
        public static int Passed(float chance, System.Func<float> roll)
        {
            // Negation also rejects NaN, so a NaN chance passes no checks.
            if (!(chance > 0f)) return 0;
            // Example: a chance of 0.4096 makes each check 0.8, since 0.8^4 = 0.4096.
            double check = chance >= 1f ? 1d : System.Math.Pow(chance, 1d / Checks);
            int passed = 0;
            while (passed < Checks && roll() < check) passed++;
            return passed;
        }

        public static bool Caught(int passed) => passed >= Checks;
        /// <summary>
        /// Four passes still show only three shakes; Caught, not the shake count, tells a catch
        /// from an escape.
        /// </summary>
        public static int ShakesFor(int passed) => System.Math.Max(0, System.Math.Min(MaxShakes, passed));
    }

    /// <summary>Breeding genetics: no Unity types, no I/O, so the odds math tests
    /// on its own.</summary>
    public static class BreedMath
    {
        /// <summary>Small random mutation on stars: the offspring gains one star.</summary>
        public const float MutationChance = 0.05f;
        /// <summary>The star ceiling.</summary>
        public const int MaxStars = 2;

        /// <summary>Star odds over 0/1/2 stars: each parent's stars independently
        /// pass on with probability `inherit` (else count as 0), the offspring takes
        /// the higher, then a 5% mutation adds one star up to the ceiling. Always
        /// sums to 1 (modulo float rounding). RollStars() reproduces this
        /// distribution from three independent unit rolls.</summary>
        public static float[] StarOdds(int starsA, int starsB, float inherit)
        {
            inherit = System.Math.Min(1f, System.Math.Max(0f, inherit));
            int stA = Clamp(starsA), stB = Clamp(starsB);
            var landed = new float[3];
            for (int a = 0; a < 2; a++) for (int b = 0; b < 2; b++)
            {
                float p = (a == 1 ? inherit : 1 - inherit) * (b == 1 ? inherit : 1 - inherit);
                // Example: parents of 2 and 0 stars with inherit 0.5 land on 2 with probability
                // 0.5 and on 0 with 0.5. After mutation this gives 0.475 / 0.025 / 0.5.
                landed[System.Math.Max(a == 1 ? stA : 0, b == 1 ? stB : 0)] += p;
            }
            var odds = new float[3];
            for (int stars = 0; stars <= MaxStars; stars++)
            {
                if (stars == MaxStars) { odds[stars] += landed[stars]; continue; } // nowhere left to mutate up
                odds[stars] += landed[stars] * (1 - MutationChance);
                odds[stars + 1] += landed[stars] * MutationChance;
            }
            return odds;
        }

        /// <summary>StarOdds as a single draw from three independent unit rolls:
        /// keep(a) = roll1 &lt; inherit, keep(b) = roll2 &lt; inherit,
        /// mutate = roll3 &lt; MutationChance.</summary>
        public static int RollStars(int starsA, int starsB, float inherit, double roll1, double roll2, double roll3)
        {
            int stars = System.Math.Max(roll1 < inherit ? Clamp(starsA) : 0,
                                     roll2 < inherit ? Clamp(starsB) : 0);
            // Mutation can only add a star, and the ceiling is applied after it.
            if (roll3 < MutationChance) stars++;
            return System.Math.Min(MaxStars, stars);
        }

        /// <summary>Shiny odds (1 in N): the wild odds is the base; each shiny
        /// parent divides the odds by `multiplier`. Floored at 1.</summary>
        public static int ShinyOdds(int wildOdds, int shinyParents, float multiplier)
        {
            double odds = System.Math.Max(1, wildOdds);
            // Example: wild odds 500 with two shiny parents at multiplier 2 gives 1 in 125.
            // Multipliers below 1 count as 1, so odds never get worse.
            for (int i = 0; i < System.Math.Max(0, shinyParents); i++) odds /= System.Math.Max(1f, multiplier);
            return System.Math.Max(1, (int)System.Math.Round(odds));
        }

        static int Clamp(int stars) => System.Math.Min(MaxStars, System.Math.Max(0, stars));
    }
    /// <summary>One creature in a champion's team.</summary>
    public class ChampionMemberDef
    {
        public string prefab; public int lvl; public int stars;
        public string bloodline; public int[] vars;
        /// <summary>The champion's lead creature.</summary>
        public bool ace;
        /// <summary>An authored name for the creature — nicknames come preset; a
        /// catch can still be renamed over it.</summary>
        public string nick;
    }
    public class WarePrice { public int tier = 1, n = 1; }
    public class WareDef { public string item; public int amount = 1; public WarePrice price = new WarePrice(); }
    /// <summary>A champion's appearance.</summary>
    public class ChampionLook
    {
        public bool female;
        public string hair, beard;          // null/"" = bald
        public float[] hairColor, skinColor;
        public string copy;                 // a look to reuse; look fields still apply on top
        public System.Collections.Generic.List<string> gear = new System.Collections.Generic.List<string>();
    }
    public class ChampionLines
    {
        public string greet = "Well met, traveller.";
        public string challenge = "Show me what your creatures can do!";
        public string win = "Come back when you're stronger.";
        public string lose = "Well fought. You've earned this.";
        public string rematch = "Back for more? Let's see if you've grown.";
        public string wares = "Take a look. Spirit essence will do.";
    }
    /// <summary>Where the camp's other props stand, relative to the anchor:
    /// offset, yaw degrees, flat, scale.</summary>
    public class CampProp
    {
        public string prefab;
        public float yaw;
        public bool flat;
        public float[] at = new float[3];
        public float scale = 1f;
    }
    public class ChampionAltar { public string location; public float yaw; public float[] offset = new float[] { 0, 0, -9 }; }
    public class ChampionDef
    {
        public string id, biome, name, title;
        public float[] glow;                // 3 normalized floats → marker tint
        public int potions, switches;
        public ChampionAltar altar = new ChampionAltar();
        public ChampionLook look = new ChampionLook();
        public System.Collections.Generic.List<CampProp> camp = new System.Collections.Generic.List<CampProp>();
        public ChampionLines lines = new ChampionLines();
        public System.Collections.Generic.List<ChampionMemberDef> team = new System.Collections.Generic.List<ChampionMemberDef>();
        public System.Collections.Generic.List<WareDef> wares = new System.Collections.Generic.List<WareDef>();
    }
    public class ChampionStart { public float radius = 18f, arc = 150f, yaw = 180f; }          // where the champions are placed: distance, spread and facing
    public class ChampionRematch { public int levelStep = 2, maxBonus = 10, reward = 3; }      // levels per rematch, level bonus cap, reward
    public class ChampionsFile
    {
        public ChampionStart start = new ChampionStart();
        public ChampionRematch rematch = new ChampionRematch();
        public System.Collections.Generic.List<ChampionDef> champions = new System.Collections.Generic.List<ChampionDef>();
    }
}
