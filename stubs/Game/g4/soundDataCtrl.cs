// Stand-in for the game's sound-effect record tables (Assembly-CSharp).
using System.Runtime.CompilerServices;

public static partial class soundDataCtrl
{
    /// <summary>Sound-effect records of the first title; only the records the plug-in checks.</summary>
    public static soundData[] sound_data_se_gs1 =
    {
        new soundData(451, "se0e3", "/Sound/se/wsd/"),
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static soundData get_sound_data(int no)
    {
        foreach (soundData data in sound_data_se_gs1)
            if (data != null && data.no == no) return data;
        return null;
    }
}
