// Stand-in for the game's input controller (Assembly-CSharp): one row of bound KeyCodes per KeyType, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class padCtrl : MonoBehaviour
{
    /// <summary>How GetKey reads a key: none and push mean "pressed this frame", hold means "held down".</summary>
    public enum Check { none, push, hold }

    public static padCtrl instance;

    /// <summary>
    /// One row per KeyType member (index = (int)KeyType). Slot 0 is the keyboard KeyCode, slot 1 the pad
    /// button KeyCode; 0 where unbound. The plug-in's own keys (F1-F4, F6, F7, PageUp, PageDown, [ and ])
    /// are never bound here.
    /// </summary>
    public List<long[]> key_type_ = DefaultBindings();

    /// <summary>Left stick position; the stand-in has no stick, so it stays at zero unless a test sets it.</summary>
    public Vector2 axis_pos_L;

    void Awake()
    {
        instance = this;
    }

    static List<long[]> DefaultBindings()
    {
        var rows = new List<long[]>();
        foreach (KeyType type in Enum.GetValues(typeof(KeyType))) rows.Add(new long[] { (long)DefaultKey(type), (long)DefaultButton(type) });
        return rows;
    }

    static KeyCode DefaultKey(KeyType type)
    {
        switch (type)
        {
            case KeyType.OK: case KeyType.Ok: case KeyType.ENTER: case KeyType.LEFT_CLICK: return KeyCode.Return;
            case KeyType.Cancel: case KeyType.B: case KeyType.RIGHT_CLICK: return KeyCode.Escape;
            case KeyType.START: return KeyCode.Space;
            case KeyType.AUTO_MODE: return KeyCode.A;
            case KeyType.UP: case KeyType.Up: case KeyType.MOVE_U: case KeyType.BUTTON_UP: case KeyType.LeftStickUp: return KeyCode.UpArrow;
            case KeyType.DOWN: case KeyType.Down: case KeyType.MOVE_D: case KeyType.BUTTON_DOWN: case KeyType.LeftStickDown: return KeyCode.DownArrow;
            case KeyType.LEFT: case KeyType.Left: case KeyType.MOVE_L: case KeyType.BUTTON_LEFT: case KeyType.LeftStickLeft: return KeyCode.LeftArrow;
            case KeyType.RIGHT: case KeyType.Right: case KeyType.MOVE_R: case KeyType.BUTTON_RIGHT: case KeyType.LeftStickRight: return KeyCode.RightArrow;
            default: return KeyCode.None;
        }
    }

    static KeyCode DefaultButton(KeyType type)
    {
        switch (type)
        {
            case KeyType.OK: case KeyType.Ok: case KeyType.ENTER: return KeyCode.JoystickButton0;
            case KeyType.Cancel: case KeyType.B: return KeyCode.JoystickButton1;
            case KeyType.AUTO_MODE: return KeyCode.JoystickButton2;
            case KeyType.START: return KeyCode.JoystickButton7;
            default: return KeyCode.None;
        }
    }

    long[] Row(KeyType type)
    {
        int index = (int)type;
        return key_type_ != null && index >= 0 && index < key_type_.Count ? key_type_[index] : null;
    }

    /// <summary>The keyboard key bound to a logical input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public KeyCode GetKeyCode(KeyType type)
    {
        long[] row = Row(type);
        return row != null && row.Length > 0 ? (KeyCode)row[0] : KeyCode.None;
    }

    /// <summary>True in the frame a bound key or button goes down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetKeyDown(KeyType type, int ext = 0, bool debug = false, KeyType controller = default(KeyType))
    {
        long[] row = Row(type);
        if (row == null) return false;
        for (int slot = 0; slot < row.Length && slot < 2; slot++)
            if (row[slot] != 0 && Input.GetKeyDown((KeyCode)row[slot])) return true;
        return false;
    }

    /// <summary>check 2 (hold) reads the held state, anything else the frame the key goes down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetKey(KeyType type, int check = 0, bool debug = false)
    {
        long[] row = Row(type);
        if (row == null) return false;
        for (int slot = 0; slot < row.Length && slot < 2; slot++)
        {
            if (row[slot] == 0) continue;
            KeyCode key = (KeyCode)row[slot];
            if (check == (int)Check.hold ? Input.GetKey(key) : Input.GetKeyDown(key)) return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetKey(KeyType type, Check check, bool debug, int ext = 0)
    {
        return GetKey(type, (int)check, debug);
    }
}
