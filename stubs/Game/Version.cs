// Stand-in for the game's version record, written from this project's callers.

/// <summary>The game's version.</summary>
public static class Version
{
    public static int m_major = 1;
    public static int m_minor = 0;
    public static int m_patch = 0;

    public static string GetVersionString(bool includeMercurialHash = false)
        => m_major + "." + m_minor + "." + m_patch + (includeMercurialHash ? " (stand-in)" : "");
}
