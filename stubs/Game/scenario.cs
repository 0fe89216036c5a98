// Stand-in for the game's scenario flag numbers (Assembly-CSharp).

public static partial class scenario
{
    /// <summary>Set once the second fingerprint message has been seen.</summary>
    public const uint SCE4_FLAG_ST_G_FINGER_MES2 = 42;
}
