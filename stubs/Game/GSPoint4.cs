// Stand-in for the game's four-corner polygon (Assembly-CSharp): the corners of a hit region in screen units.

public partial struct GSPoint4
{
    public float x0, y0, x1, y1, x2, y2, x3, y3;

    public GSPoint4(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3)
    {
        this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1;
        this.x2 = x2; this.y2 = y2; this.x3 = x3; this.y3 = y3;
    }
}
