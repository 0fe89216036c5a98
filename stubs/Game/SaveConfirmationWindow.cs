// Stand-in for the game's save/load confirmation window (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class SaveConfirmationWindow : MonoBehaviour
{
    public partial class Window
    {
        public Text confirmation_text_;
        public Text save_text_;
    }

    public bool is_open;
    public bool is_loaded;
    Window window_ = new Window();

    void Awake()
    {
        window_.confirmation_text_ = NewText("confirmation_text");
        window_.save_text_ = NewText("save_text");
        window_.save_text_.gameObject.SetActive(false);
    }

    Text NewText(string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        return child.AddComponent<Text>();
    }

    /// <summary>Asks to save over (save) or load (!save) the selected slot.</summary>
    public void Open(bool save)
    {
        is_open = true;
        is_loaded = false;
        window_.confirmation_text_.text = save ? "Save over this slot?" : "Load this slot?";
        window_.save_text_.text = save ? "Saving. Please wait." : "Loading. Please wait.";
        window_.save_text_.gameObject.SetActive(false);
    }

    /// <summary>Shows the progress line while the slot is written or read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadingPlay()
    {
        window_.save_text_.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseWindow()
    {
        is_open = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void End()
    {
        is_open = false;
        window_.save_text_.gameObject.SetActive(false);
    }
}
