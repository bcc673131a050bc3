namespace BriteRia.Clips.Core;

/// <summary>Facts fixed when the program is built.</summary>
public static class BuildInfo
{
    /// <summary>
    /// True only in the Dev build configuration (DEV defined at compile time); no setting or
    /// variable can switch it, since it opens the sign-in lock.
    /// </summary>
#if DEV
    public static readonly bool Dev = true;
#else
    public static readonly bool Dev = false;
#endif
}
