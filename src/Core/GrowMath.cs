using System;

namespace VCC.Core {
    // Item level growth. Pure, so it can be unit-tested without the game.
    public static class GrowMath {
        // Who the crystal can grow into: its level, plus the levels it adds.
        public static int LevelFor(int floor, int levels) => Math.Max(1, floor) + Math.Max(0, levels);

        // `levels` of 0 means this crystal does not grow that kind at all.
        public static bool Ready(int level, int floor, int levels) =>
            levels > 0 && level >= LevelFor(floor, levels);
    }
}
