// Stand-in for the game's short-valued rectangle (Assembly-CSharp): top-left corner plus width and height.

public partial struct GSRect
{
    public short x, y, w, h;

    public GSRect(short x, short y, short w, short h)
    {
        this.x = x; this.y = y; this.w = w; this.h = h;
    }
}
