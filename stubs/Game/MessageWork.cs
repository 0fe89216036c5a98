// Stand-in for the game's per-window message state (Assembly-CSharp): the script, its cursor and the current code.

public partial class MessageWork : MouseMessageWork
{
    /// <summary>The script being shown.</summary>
    public MdtData mdt_data;
    /// <summary>Index in mdt_data.message_data_ of the code being processed.</summary>
    public uint mdt_index;
    public int message_type;
    public int now_no;
    public Status status;
    /// <summary>The code being processed (0x7F while an inline key is drawn).</summary>
    public ushort code;
    /// <summary>Scratch value of the current code; for an inline key, the key slot's length minus one.</summary>
    public int work;
    /// <summary>The board line that receives the next character.</summary>
    public int line_no_;
}
