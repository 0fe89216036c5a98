// Stand-in for the game's language helpers (Assembly-CSharp).

public static partial class GSUtility
{
    /// <summary>Footer of language-specific gallery bundles, e.g. "actioneditor_bigfont_" + "en".</summary>
    public static string GetLanguageFooter(Language language)
    {
        switch (language)
        {
            case Language.JP: return "jp";
            case Language.FRANCE: return "fr";
            case Language.GERMAN: return "de";
            case Language.KOREA: return "ko";
            case Language.CHINA_S: return "zhs";
            case Language.CHINA_T: return "zht";
            case Language.PT_BR: return "ptbr";
            case Language.ES_419: return "es";
            default: return "en";
        }
    }

    /// <summary>Suffix of language-specific resource names, e.g. "titlegs1" + "_en"; Japanese has none.</summary>
    public static string GetResourceNameLanguage(Language language)
    {
        return language == Language.JP ? "" : "_" + GetLanguageFooter(language);
    }

    /// <summary>Japanese layout for Japanese, the Western layout otherwise.</summary>
    public static Language GetLanguageLayoutType(Language language)
    {
        return language == Language.JP ? Language.JP : Language.USA;
    }
}
