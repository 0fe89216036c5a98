// Stand-in for one examine region of the game (Assembly-CSharp): a four-corner polygon in background pixels.
public partial class INSPECT_DATA
{
    /// <summary>uint.MaxValue ends the table; 254 is skipped.</summary>
    public uint place;
    public uint message;
    public uint item;
    public ushort x0, y0, x1, y1, x2, y2, x3, y3;
}
