// Stand-in for one slot of the game's save/load list (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class SaveSlot : MonoBehaviour
{
    /// <summary>The slot's text fields; the ones that do not apply are hidden.</summary>
    public partial class Slot
    {
        public Text number;
        public Text title_;
        public Text scenario_;
        public Text progress;
        public Text time_;
        public Text no_data_;
        public bool save_active;
    }

    public Slot slot = new Slot();

    void Awake()
    {
        slot.number = NewText("number");
        slot.title_ = NewText("title");
        slot.scenario_ = NewText("scenario");
        slot.progress = NewText("progress");
        slot.time_ = NewText("time");
        slot.no_data_ = NewText("no_data");
        slot.no_data_.text = "No data";
    }

    Text NewText(string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        return child.AddComponent<Text>();
    }

    /// <summary>Fills slot no (0-based); a null title makes an empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlotDataSet(int no, string title, string scenario, string progress, string time)
    {
        slot.number.text = "Slot " + (no + 1);
        slot.save_active = title != null;
        slot.title_.text = title ?? "";
        slot.scenario_.text = scenario ?? "";
        slot.progress.text = progress ?? "";
        slot.time_.text = time ?? "";
        slot.title_.gameObject.SetActive(slot.save_active);
        slot.scenario_.gameObject.SetActive(slot.save_active);
        slot.progress.gameObject.SetActive(slot.save_active);
        slot.time_.gameObject.SetActive(slot.save_active);
        slot.no_data_.gameObject.SetActive(!slot.save_active);
    }
}
