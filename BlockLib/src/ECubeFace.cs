/*
 * Names the six cube faces, numbered zero through five.
 */
namespace BlockLib
{
    public enum ECubeFace
    {
        Front = 0,
        Back = 1,
        Left = 2,
        Right = 3,
        Top = 4,
        Bottom = 5
    }
}
