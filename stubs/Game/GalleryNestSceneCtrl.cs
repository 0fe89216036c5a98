// Stand-in for the game's container of the gallery's sub-screens (Assembly-CSharp).
using UnityEngine;

public partial class GalleryNestSceneCtrl : MonoBehaviour
{
}
