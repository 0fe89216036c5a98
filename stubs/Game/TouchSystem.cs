// Stand-in for the game's touch input (Assembly-CSharp): no touch screen here, so nothing is ever touched.
using System.Runtime.CompilerServices;

public static partial class TouchSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetDown(KeyType type) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetTouched(KeyType type) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetTouch(KeyType type) { return false; }
}
