// Stand-in for the game's shared enums (Assembly-CSharp): only the members the plug-in names.

/// <summary>Logical inputs; padCtrl.key_type_ holds one row of bound KeyCodes per member.</summary>
public enum KeyType {
    OK, Ok, Cancel, B, START, ENTER, LEFT_CLICK, RIGHT_CLICK, AUTO_MODE,
    UP, DOWN, LEFT, RIGHT, Up, Down, Left, Right,
    MOVE_U, MOVE_D, MOVE_L, MOVE_R,
    BUTTON_UP, BUTTON_DOWN, BUTTON_LEFT, BUTTON_RIGHT,
    LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight,
}

/// <summary>The first nine follow the plug-in's culture order (0 ja … 8 es-419).</summary>
public enum Language {
    JP, USA, FRANCE, GERMAN, KOREA, CHINA_S, CHINA_T, PT_BR, ES_419,
    FREE_FLOW, UKBraille, UKBrailleEasyRead, IPABraille, ILBGilliesFrench,
}

public enum TitleId { TITLE_GS1, TITLE_GS2, TITLE_GS3 }
