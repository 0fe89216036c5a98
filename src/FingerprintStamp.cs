/*
 * Holds a generation number with an integer position and size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class FingerprintStamp
    {
        internal int Generation;
        internal int X, Y, Width, Height;
    }
}
