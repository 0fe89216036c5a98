// Stand-in for the game's court record note table (Assembly-CSharp): a few made-up notes.
using System.Collections.Generic;
using UnityEngine;

public partial class piceDataCtrl : MonoBehaviour
{
    public static piceDataCtrl instance;

    /// <summary>Notes by id: 0 and 1 evidence, 2 and 3 profiles.</summary>
    public List<piceData> note_data = new List<piceData>
    {
        new piceData { type = 0, file_id = 10, path = 0, name = "Brass Key", comment_ = new[] { "Found under the shop counter.", "It opens the back door." } },
        new piceData { type = 0, file_id = 11, path = 0, name = "Torn Receipt", comment_ = new[] { "A receipt from the harbor cafe.", "The time is torn off." } },
        new piceData { type = 1, file_id = 20, path = 1, name = "Mira Holt", comment_ = new[] { "Defense attorney.", "That's me." } },
        new piceData { type = 1, file_id = 21, path = 1, name = "Owen Pike", comment_ = new[] { "The shop owner.", "He says he saw nothing." } },
    };

    void Awake()
    {
        instance = this;
    }
}
