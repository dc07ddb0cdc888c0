/*
 * Event kinds that PollEvent reads from the native library; the numbers must match its codes.
 */
namespace ZenviNex.LanbeNia
{
    public static class MediaEvent
    {
        public enum Type
        {
            Opened = 0,
            OpenFailed = 1,
            Closed = 2,
            PlaybackErrorOccured = 3,
            Destroyed = 4,
        }
    }
}
