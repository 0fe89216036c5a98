// Stand-in for the game's story message system (Assembly-CSharp): the reset of the shown message.
using System.Runtime.CompilerServices;

public static partial class MessageSystem
{
    /// <summary>Clears every message window (on a scene change or a return to the title).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Reset(bool all)
    {
        reset_count_++;
    }

    static int reset_count_;
}
