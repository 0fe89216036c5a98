// Stand-in for the game's investigation part (Assembly-CSharp): which backgrounds slide left/right.
public static partial class GSMain_TanteiPart
{
    /// <summary>Background numbers that are two screens wide.</summary>
    public static int[] slide_bg_list = { 2 };

    public static bool IsBGSlide(int bg_no)
    {
        return System.Array.IndexOf(slide_bg_list, bg_no) >= 0;
    }
}
