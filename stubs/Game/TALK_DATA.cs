// Stand-in for one row of the game's talk table (Assembly-CSharp): room, partner, switch and topic tags.
public partial class TALK_DATA
{
    /// <summary>255 ends the table.</summary>
    public byte room;
    public int pl_id;
    public uint sw;
    /// <summary>One tag per topic; 255 means no topic.</summary>
    public byte[] tag = new byte[0];
}
