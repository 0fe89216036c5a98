// Stand-in for the game's global state holder (Assembly-CSharp): the investigation, talk, marker and status work areas.

public static partial class GSStatic
{
    /// <summary>Talk topics per room and partner.</summary>
    public static TalkWork talk_work_ = new TalkWork();
    /// <summary>Examine regions of the current background; null when none are loaded.</summary>
    public static INSPECT_DATA[] inspect_data_;
    /// <summary>Investigation state (which picture-pointing question is asked).</summary>
    public static TanteiWork tantei_work_ = new TanteiWork();
    /// <summary>Map markers shown over a picture.</summary>
    public static ExplCharWork expl_char_work_ = new ExplCharWork();
    /// <summary>Status (court record) page state.</summary>
    public static StatusWork status_work_ = new StatusWork();
}
