// Stand-in for the game's safe keypad minigame (Assembly-CSharp): enter up to seven digits to open a safe.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class KinkoMiniGame : MonoBehaviour
{
    public enum State { StartAnim, Input, CheckAnim, EndFadeIn, End }

    public static KinkoMiniGame instance;

    public State state_;
    /// <summary>Keypad, indexed [y, x]: 0 to 9 are digits, 10 deletes.</summary>
    public int[,] button_layout_ = { { 1, 2, 3 }, { 4, 5, 6 }, { 7, 8, 9 }, { 10, 0, 10 } };
    public int cursor_x;
    public int cursor_y;
    /// <summary>Entered digits; -1 ends the entry.</summary>
    public int[] lock_pass = { -1, -1, -1, -1, -1, -1, -1 };
    /// <summary>Number of digits entered.</summary>
    public int current_number_;
    public Transform body_;
    /// <summary>False while the usage message is shown, true once the keypad takes input.</summary>
    public bool is_answer_;
    public bool is_end_;

    public bool is_end { get { return is_end_; } }

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        instance = this;
        state_ = State.StartAnim;
        cursor_x = cursor_y = 0;
        current_number_ = 0;
        for (int i = 0; i < lock_pass.Length; i++) lock_pass[i] = -1;
        is_end_ = false;
    }

    /// <summary>One frame of the keypad.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Process()
    {
        switch (state_)
        {
            case State.StartAnim: StartAnimUpdate(); break;
            case State.Input: CursorUpDate(); break;
            case State.CheckAnim: state_ = State.EndFadeIn; break;
            case State.EndFadeIn: EndFadeInUpdate(); break;
        }
    }

    /// <summary>The opening animation and usage message are done: the keypad takes input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAnimUpdate()
    {
        state_ = State.Input;
        is_answer_ = true;
    }

    /// <summary>Directions move the cursor, Ok/Enter press the button, Cancel/B delete, Start submits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CursorUpDate()
    {
        padCtrl pad = padCtrl.instance;
        int rows = button_layout_.GetLength(0), columns = button_layout_.GetLength(1);
        if (pad.GetKeyDown(KeyType.Up)) cursor_y = (cursor_y + rows - 1) % rows;
        else if (pad.GetKeyDown(KeyType.Down)) cursor_y = (cursor_y + 1) % rows;
        else if (pad.GetKeyDown(KeyType.Left)) cursor_x = (cursor_x + columns - 1) % columns;
        else if (pad.GetKeyDown(KeyType.Right)) cursor_x = (cursor_x + 1) % columns;
        else if (pad.GetKeyDown(KeyType.Ok)) SetNumber(button_layout_[cursor_y, cursor_x]);
        else if (pad.GetKeyDown(KeyType.ENTER)) SetNumber(button_layout_[cursor_y, cursor_x]);
        else if (pad.GetKeyDown(KeyType.Cancel)) SetNumber(10);
        else if (pad.GetKeyDown(KeyType.B)) SetNumber(10);
        else if (pad.GetKeyDown(KeyType.START)) state_ = State.CheckAnim;
    }

    /// <summary>0 to 9 adds a digit (the seventh starts the check), 10 deletes the last one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNumber(int number)
    {
        if (number == 10)
        {
            if (current_number_ > 0) lock_pass[--current_number_] = -1;
            return;
        }
        if (current_number_ >= lock_pass.Length) return;
        lock_pass[current_number_++] = number;
        if (current_number_ == lock_pass.Length) state_ = State.CheckAnim;
    }

    /// <summary>The safe has opened and the screen has faded back in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndFadeInUpdate()
    {
        state_ = State.End;
        is_end_ = true;
    }
}
