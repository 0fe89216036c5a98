// Stand-in for the game's title-screen root (Assembly-CSharp): the chosen series.
using UnityEngine;

public partial class titleCtrlRoot : MonoBehaviour
{
    /// <summary>Title-screen choices kept across pages.</summary>
    public partial class DataSystem
    {
        /// <summary>Chosen series, 0-based (0 is series 1).</summary>
        public int title_no;
    }

    public DataSystem data_system = new DataSystem();
}
