// Stand-in for the game's flag store (Assembly-CSharp): flags by (type, id).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public static partial class GSFlag
{
    /// <summary>Type 1 marks an examine message as already examined.</summary>
    public const uint EXAMINED = 1;
    static readonly HashSet<ulong> flags_ = new HashSet<ulong>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Set(uint type, uint id, uint on)
    {
        ulong key = ((ulong)type << 32) | id;
        if (on != 0) flags_.Add(key); else flags_.Remove(key);
    }

    public static bool Check(uint type, uint id)
    {
        return flags_.Contains(((ulong)type << 32) | id);
    }
}
