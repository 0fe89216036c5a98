// Stand-in for the game's court record note (Assembly-CSharp): one piece of evidence or one profile.

public partial class piceData
{
    /// <summary>0 evidence, 1 profile.</summary>
    public int type;
    /// <summary>Picture file of the note; a profile and the evidence showing that person share it.</summary>
    public int file_id;
    public int path;
    public string name;
    /// <summary>Description lines shown under the name (stand-in data).</summary>
    public string[] comment_;
}
