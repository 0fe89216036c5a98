// Stand-in for the game's status page work area (Assembly-CSharp): GSStatic.status_work_.
public partial class StatusWork
{
    /// <summary>Page bits; 0x10 is set while the psyche-lock status page is open.</summary>
    public int page_status;
}
