// Stand-in for the game's message script player (Assembly-CSharp): plays MdtData scripts onto the message board.
using System.Runtime.CompilerServices;
using UnityEngine.UI;

public static partial class MessageSystem
{
    /// <summary>Argument count of every opcode 0x00..0x80 (the stand-in script uses 0x0E and 0x7F with one argument).</summary>
    public static ushort[] code_proc_arg_count_table = ArgumentCounts();

    /// <summary>The window whose text is on the board; null when no message runs.</summary>
    public static MessageWork message_work_;

    static ushort[] ArgumentCounts()
    {
        ushort[] table = new ushort[0x81];
        table[MdtData.NAME] = 1;
        table[MdtData.KEY] = 1;
        return table;
    }

    public static MessageWork GetActiveMessageWork()
    {
        return message_work_;
    }

    /// <summary>The stand-in's text is already half width.</summary>
    public static string EnToHalf(string text, Language language)
    {
        return text;
    }

    /// <summary>
    /// Plays the script from the cursor to the next page or end code. A call that starts on a page code first
    /// clears the board and passes the page.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Message_move(MessageWork work)
    {
        if (work == null || work.mdt_data == null) return;
        ushort[] data = work.mdt_data.message_data_;
        if (work.mdt_index < data.Length && work.mdt_data.isPageCommand(data[work.mdt_index]))
        {
            work.status &= ~MouseMessageWork.Status.WAIT_KEY;
            ClearText(work);
            work.mdt_index++;
        }
        while (work.mdt_index < data.Length)
        {
            ushort code = data[work.mdt_index];
            work.code = code;
            if (code > 0x80)
            {
                SetCharacter(work, (char)(code - 0x80));
                work.mdt_index++;
            }
            else if (work.mdt_data.isPageCommand(code))
            {
                work.status |= MouseMessageWork.Status.WAIT_KEY;
                return;
            }
            else if (code == MdtData.END)
            {
                CodeProc_0d(work);
                return;
            }
            else if (code == MdtData.NEW_LINE)
            {
                work.line_no_++;
                work.mdt_index++;
            }
            else if (code == MdtData.NAME)
            {
                int speaker = data[work.mdt_index + 1];
                if (messageBoardCtrl.instance != null) messageBoardCtrl.instance.name_plate(speaker != 0, speaker, 0);
                work.mdt_index += 2;
            }
            else if (code == MdtData.KEY)
            {
                KeyIcon(work, data[work.mdt_index + 1]);
                work.mdt_index += 2;
            }
            else work.mdt_index += 1u + code_proc_arg_count_table[code];
        }
    }

    /// <summary>Draws an inline key: icon spacing on the current line, then the key icon over it.</summary>
    static void KeyIcon(MessageWork work, int action)
    {
        messageBoardCtrl board = messageBoardCtrl.instance;
        if (board == null || board.msg_key_icon == null || work.line_no_ >= board.line_list.Count) return;
        Text line = board.line_list[work.line_no_];
        string space = board.msg_key_icon.changeTextToIconSpase("");
        line.text += space;
        work.work = space.Length - 1;
        KeyType[] actions = { KeyType.ENTER, KeyType.LEFT_CLICK, KeyType.RIGHT_CLICK, KeyType.AUTO_MODE };
        board.msg_key_icon.textIconSet(line, actions[action], work.line_no_);
    }

    /// <summary>Writes one character on the current board line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetCharacter(MessageWork work, char character)
    {
        messageBoardCtrl board = messageBoardCtrl.instance;
        if (board == null || work.line_no_ >= board.line_list.Count) return;
        board.line_list[work.line_no_].text += character.ToString();
    }

    /// <summary>Empties the board lines and hides their key icons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ClearText(MessageWork work)
    {
        work.line_no_ = 0;
        messageBoardCtrl board = messageBoardCtrl.instance;
        if (board == null) return;
        foreach (Text line in board.line_list) line.text = "";
        if (board.msg_key_icon != null) foreach (textKeyIconCtrl.KeyIcon slot in board.msg_key_icon.key_icon) slot.icon_active_ = false;
    }

    /// <summary>Starts a window on its script from the top.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Message_init_sub(MessageWork work, bool clear)
    {
        work.mdt_index = 0;
        work.code = 0;
        work.work = 0;
        work.status = MouseMessageWork.Status.NONE;
        if (clear) ClearText(work);
        message_work_ = work;
    }

    /// <summary>End of message.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CodeProc_0d(MessageWork work)
    {
        work.status |= MouseMessageWork.Status.END;
        work.mdt_index++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CodeProc_2a(MessageWork work) { Skip(work, 0x2a); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CodeProc_35(MessageWork work) { Skip(work, 0x35); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CodeProc_36(MessageWork work) { Skip(work, 0x36); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CodeProc_6a(MessageWork work) { Skip(work, 0x6a); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CodeProc_7a(MessageWork work) { Skip(work, 0x7a); }

    static void Skip(MessageWork work, int code)
    {
        work.mdt_index += 1u + code_proc_arg_count_table[code];
    }

    /// <summary>Closes the running message.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void end()
    {
        message_work_ = null;
    }
}
