// Stand-in for the game's Chess namespace (Assembly-CSharp): the plug-in only imports it, so it holds one empty type.

namespace Chess
{
    /// <summary>Keeps the namespace present in the assembly.</summary>
    public static class ChessNamespaceAnchor
    {
    }
}
