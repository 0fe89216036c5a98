// Stand-in for the game's message window work base (Assembly-CSharp): only the status flags the plug-in tests.

public partial class MouseMessageWork
{
    /// <summary>Message window state bits; WAIT_MENU_OPEN is set while a menu waits over the text.</summary>
    [System.Flags]
    public enum Status
    {
        NONE = 0,
        WAIT_KEY = 0x01,
        WAIT_MENU_OPEN = 0x02,
        END = 0x04,
    }
}
