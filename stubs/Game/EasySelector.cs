// Stand-in for the game's generic list selector that notifies its owner of index changes (Assembly-CSharp).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EasySelector : MonoBehaviour
{
    public enum ObservableKind { IndexChanged, DecideIndex, Cancel, All }

    /// <summary>The owner's listener.</summary>
    public Action<ObservableKind, int> m_Callback;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyCallback(ObservableKind kind, int index)
    {
        if (m_Callback != null) m_Callback(kind, index);
    }
}
