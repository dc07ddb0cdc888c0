/*
 * Media lifecycle states; the player shows them as text and waits for Closed after a close.
 */
namespace ZenviNex.LanbeNia
{
    public enum MediaState
    {
        Closed = 0,
        PreloadingToMemory = 1,
        Opening = 2,
        Error = 3,
        Paused = 4,
        Playing = 5,
        Stopped = 6,
    }
}
