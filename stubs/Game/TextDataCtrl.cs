// Stand-in for the game's text tables (Assembly-CSharp): plain made-up English lines, looked up by id and line.

public static partial class TextDataCtrl
{
    /// <summary>Episode title tables: SCENARIO_SELECT_OPEN for series 1, SCENARIO_SELECT for series 2, SCENARIO_SELECT_END for series 3.</summary>
    public enum TitleTextID { SCENARIO_SELECT, SCENARIO_SELECT_OPEN, SCENARIO_SELECT_END }

    /// <summary>Settings texts: CREDIT, one description per setting (OPTION_00..OPTION_37) and per category (CATEGORY_0..CATEGORY_9).</summary>
    public enum OptionTextID
    {
        CREDIT,
        OPTION_00, OPTION_01, OPTION_02, OPTION_03, OPTION_04, OPTION_05, OPTION_06, OPTION_07, OPTION_08, OPTION_09,
        OPTION_10, OPTION_11, OPTION_12, OPTION_13, OPTION_14, OPTION_15, OPTION_16, OPTION_17, OPTION_18, OPTION_19,
        OPTION_20, OPTION_21, OPTION_22, OPTION_23, OPTION_24, OPTION_25, OPTION_26, OPTION_27, OPTION_28, OPTION_29,
        OPTION_30, OPTION_31, OPTION_32, OPTION_33, OPTION_34, OPTION_35, OPTION_36, OPTION_37,
        CATEGORY_0, CATEGORY_1, CATEGORY_2, CATEGORY_3, CATEGORY_4, CATEGORY_5, CATEGORY_6, CATEGORY_7, CATEGORY_8, CATEGORY_9,
    }

    /// <summary>Gallery texts: shell buttons, orchestra songs, art titles and action studio character names.</summary>
    public enum GalleryTextID
    {
        GALLERY_ORCHESTRA, GALLERY_ART_LIBRARY, GALLERY_ACTION_STUDIO,
        SONG_GS1_0, SONG_GS1_1, SONG_GS2_0, SONG_GS3_0,
        ART_SCENERY_0, ART_SCENERY_1, ART_SKETCH_0, ART_SKETCH_1,
        CHARACTER_0, CHARACTER_1,
    }

    /// <summary>Shared titles, e.g. the record list's page headers.</summary>
    public enum CommonTextID { TITLE_RECORD_CHARACTERS, TITLE_RECORD_DATA }

    static readonly string[][] Episodes =
    {
        new[] { "The Second Lantern", "Ink on the Pier", "A Clock Without Hands" },
        new[] { "The Borrowed Umbrella", "Ashes in the Garden" },
        new[] { "The Silent Bell", "Notes from the Attic" },
    };

    public static string GetText(TitleTextID id, int line)
    {
        string[] table = Episodes[id == TitleTextID.SCENARIO_SELECT_OPEN ? 0 : id == TitleTextID.SCENARIO_SELECT ? 1 : 2];
        return line >= 0 && line < table.Length ? table[line] : "";
    }

    /// <summary>
    /// Line 0 is the description; setting OPTION_00 and category CATEGORY_0 have a second line with a key
    /// icon slot (【】), filled by the settings screen's key icon of row 1. Other lines are empty.
    /// </summary>
    public static string GetText(OptionTextID id, int line)
    {
        if (id == OptionTextID.CREDIT) return line == 0 ? "Credits" : "";
        if (id >= OptionTextID.CATEGORY_0)
        {
            int category = id - OptionTextID.CATEGORY_0;
            if (line == 0) return "Settings group " + (category + 1) + ".";
            return line == 1 && id == OptionTextID.CATEGORY_0 ? "Press 【】 to open the group." : "";
        }
        int option = id - OptionTextID.OPTION_00;
        if (line == 0) return "Adjusts setting " + (option + 1) + ".";
        return line == 1 && id == OptionTextID.OPTION_00 ? "Press 【】 to restore the default." : "";
    }

    public static string GetText(GalleryTextID id, int line)
    {
        if (line != 0) return "";
        switch (id)
        {
            case GalleryTextID.GALLERY_ORCHESTRA: return "Music Room";
            case GalleryTextID.GALLERY_ART_LIBRARY: return "Picture Archive";
            case GalleryTextID.GALLERY_ACTION_STUDIO: return "Scene Workshop";
            case GalleryTextID.SONG_GS1_0: return "Morning at the Office";
            case GalleryTextID.SONG_GS1_1: return "Searching the Scene";
            case GalleryTextID.SONG_GS2_0: return "Rain on the Courthouse";
            case GalleryTextID.SONG_GS3_0: return "The Final Hearing";
            case GalleryTextID.ART_SCENERY_0: return "Harbor at Dawn";
            case GalleryTextID.ART_SCENERY_1: return "Old Library Hall";
            case GalleryTextID.ART_SKETCH_0: return "Early Sketch of the Lawyer";
            case GalleryTextID.ART_SKETCH_1: return "Early Sketch of the Detective";
            case GalleryTextID.CHARACTER_0: return "Robin Vale";
            case GalleryTextID.CHARACTER_1: return "Inspector Marlow";
            default: return "";
        }
    }

    public static string GetText(CommonTextID id)
    {
        return id == CommonTextID.TITLE_RECORD_CHARACTERS ? "Profiles" : "Evidence";
    }
}
