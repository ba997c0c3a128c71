/*
 * Integer role codes, numbered from Wild at 0 up to Champion at 3.
 */
namespace VCC.Core
{
    public static class Roles
    {
        public const int Wild = 0;
        public const int Companion = 1;
        public const int Summon = 2;
        public const int Champion = 3;
    }
}
