// Stand-in for the game's sub window (Assembly-CSharp): the current routine, the busy count and the requests.
using System.Collections.Generic;

public partial class SubWindow
{
    public enum Req { NONE, Remove }
    public enum BarReq { NONE = 0 }

    public Req req_;
    public BarReq bar_req_;
    /// <summary>A property with a setter: picture pointing finds set_busy_ and anchors on "busy_ = 0".</summary>
    public int busy_ { get; set; }
    public Routine routine_ = new Routine();

    public Routine GetCurrentRoutine() { return routine_; }
    public bool IsBusy() { return busy_ != 0; }
}
