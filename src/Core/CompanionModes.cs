/*
 * Converts stored integers to companion modes, steps through the four selectable modes in a fixed
 * order, and gives each mode a short label and a one-line description; values outside the known
 * set fall back to Defend.
 */
namespace VCC.Core
{
    /// <summary>Mode handling every player-visible surface shares.</summary>
    public static class CompanionModes
    {
        /// <summary>The selectable modes in cycle order.</summary>
        public static readonly CompanionMode[] Cycle =
            { CompanionMode.Defend, CompanionMode.Attack, CompanionMode.Stay, CompanionMode.Passive };

        /// <summary>
        /// An int with no matching CompanionMode member returns Defend instead of an undefined enum
        /// value.
        /// </summary>
        public static CompanionMode Of(int stored) =>
            System.Enum.IsDefined(typeof(CompanionMode), stored) ? (CompanionMode)stored : CompanionMode.Defend;

        public static CompanionMode Next(CompanionMode m)
        {
            // A mode absent from Cycle gives index -1, so (-1+1)%4 = 0 and the result is Defend;
            // Passive at index 3 wraps to Defend the same way.
            int i = System.Array.IndexOf(Cycle, m);
            return Cycle[(i + 1) % Cycle.Length];
        }

        public static string Label(CompanionMode m) => m switch
        {
            CompanionMode.Attack => "Attack",
            CompanionMode.Stay => "Stay",
            CompanionMode.Passive => "Do nothing",
            _ => "Defend",
        };

        public static string Explain(CompanionMode m) => m switch
        {
            CompanionMode.Attack => "goes for any hostile it sees",
            CompanionMode.Stay => "holds this spot and guards it",
            CompanionMode.Passive => "follows you and never fights",
            _ => "stays close and fights whatever attacks you",
        };
    }
}
