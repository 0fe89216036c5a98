// Stand-in for the game's per-language asset bundle name resolver (Assembly-CSharp).

public static partial class ReplaceLanguage
{
    /// <summary>The stand-in's bundles carry their language in the name already, so the name is the file name.</summary>
    public static string GetFileName(string path, string name, int n)
    {
        return name;
    }
}
