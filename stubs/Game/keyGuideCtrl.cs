// Stand-in for the game's main key guide board singleton (Assembly-CSharp).

public partial class keyGuideCtrl : keyGuideBoard
{
    public static keyGuideCtrl instance;

    void Awake()
    {
        instance = this;
    }
}
