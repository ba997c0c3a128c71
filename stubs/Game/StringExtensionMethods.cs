// Stand-in for the game's string extension (a stable string hash), written from this project's callers.

/// <summary>String helpers of the game.</summary>
public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same on every run and machine (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            if (str != null)
            {
                foreach (char c in str)
                {
                    h = (h ^ (c & 0xFFu)) * 16777619u;
                    h = (h ^ (uint)(c >> 8)) * 16777619u;
                }
            }
            return (int)h;
        }
    }
}
