/*
 * Result of one catch attempt: chance, shake count, and success.
 */
namespace VCC.Catching
{
    public struct CatchRoll
    {
        public float Chance;
        public int Shakes;
        public bool Success;
    }
}
