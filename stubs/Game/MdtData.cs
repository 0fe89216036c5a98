// Stand-in for the game's message script data (Assembly-CSharp): a short made-up courtroom script.
using System;
using System.Collections.Generic;

/// <summary>
/// Script format: a code above 0x80 is the character (code - 0x80); other codes are opcodes followed by
/// MessageSystem.code_proc_arg_count_table[code] arguments. The stand-in's opcodes: 0x01 new line,
/// 0x02 page (wait, then clear), 0x0D end of message, 0x0E name plate (argument: speaker, 0 = none),
/// 0x7F inline key (argument: 0 enter, 1 left click, 2 right click, 3 auto mode).
/// </summary>
public partial class MdtData
{
    public const ushort NEW_LINE = 0x01, PAGE = 0x02, END = 0x0D, NAME = 0x0E, KEY = 0x7F;

    public ushort[] message_data_;

    public MdtData() { }

    public MdtData(ushort[] data) { message_data_ = data; }

    /// <summary>True for codes that end a page of text.</summary>
    internal bool isPageCommand(ushort code)
    {
        return code == PAGE;
    }

    /// <summary>The stand-in's story script: three pages, two speakers, one inline key.</summary>
    public static MdtData Sample()
    {
        return new MdtData(Encode(
            NAME, 2, "Court is now in session.", NEW_LINE, "Is the defense ready?", PAGE,
            NAME, 1, "The defense is ready, Your Honor.", PAGE,
            NAME, 0, "Press ", KEY, 0, " to go on.", PAGE,
            END));
    }

    /// <summary>Strings become characters (code + 0x80); numbers are opcodes or arguments as written.</summary>
    public static ushort[] Encode(params object[] items)
    {
        List<ushort> data = new List<ushort>();
        foreach (object item in items)
        {
            string text = item as string;
            if (text == null) { data.Add(Convert.ToUInt16(item)); continue; }
            foreach (char c in text) data.Add((ushort)(c + 0x80));
        }
        return data.ToArray();
    }
}
