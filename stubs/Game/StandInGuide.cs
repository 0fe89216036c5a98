// Stand-in helper (Assembly-CSharp, not a game type) for the stand-in key guides: replaces a guide's icon rows.
using UnityEngine;

internal static class StandInGuide
{
    /// <summary>Removes the guide's rows, then adds one shown row per description with the key of the matching input.</summary>
    internal static void Set(keyGuideBase guide, string[] descriptions, KeyType[] keys)
    {
        foreach (keyGuideBase.GuideIcon icon in guide.guide_list_)
            if (icon.touch_ != null) Object.Destroy(icon.touch_.gameObject);
        guide.guide_list_.Clear();
        for (int i = 0; i < descriptions.Length; i++) guide.AddGuideIcon(keys[i], descriptions[i]);
    }
}
