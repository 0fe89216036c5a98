// Stand-in for the game's talk work area (Assembly-CSharp): GSStatic.talk_work_.
public partial class TalkWork
{
    public TALK_DATA[] talk_data_ = new TALK_DATA[0];
}
