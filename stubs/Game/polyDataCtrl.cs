// Stand-in for the game's 3D object table (Assembly-CSharp): the bundle name of each evidence object.
using UnityEngine;

public partial class polyDataCtrl : MonoBehaviour
{
    public class ObjData
    {
        public string common_name;
    }

    public static polyDataCtrl instance;
    public ObjData[] obj_table = new ObjData[0];

    void Awake() { instance = this; }
}
