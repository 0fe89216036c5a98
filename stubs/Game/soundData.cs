// Stand-in for one of the game's sound-effect records (Assembly-CSharp).

public partial class soundData
{
    public int no;
    public string name;
    public string path;

    public soundData() { }
    public soundData(int no, string name, string path) { this.no = no; this.name = name; this.path = path; }
}
