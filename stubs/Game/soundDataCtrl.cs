// Stand-in for the game's sound-effect record tables (Assembly-CSharp).
using System.Runtime.CompilerServices;

public static partial class soundDataCtrl
{
    /// <summary>Sound-effect records of the first title; only the records the plug-in checks.</summary>
    public static soundData[] sound_data_se_gs1 =
    {
        new soundData(451, "se0e3", "/Sound/se/wsd/"),
    };

    /// <summary>Sound-effect records of the later titles, where the same numbers name other files.</summary>
    public static soundData[] sound_data_se_gs2 =
    {
        new soundData(451, "se2b1", "/Sound/se/gs2/"),
    };

    /// <summary>The record of sound effect <paramref name="no"/> in the current title's table, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static soundData get_sound_data(int no)
    {
        soundData[] table = GSStatic.global_work_.title == TitleId.TITLE_GS1 ? sound_data_se_gs1 : sound_data_se_gs2;
        foreach (soundData data in table)
            if (data != null && data.no == no) return data;
        return null;
    }
}
