/*
 * Error codes carried by media events. The player shows NoError normally, and the event's code
 * after OpenFailed or PlaybackErrorOccured.
 */
namespace ZenviNex.LanbeNia
{
    public enum MediaError
    {
        NoError = 0,
        AllocateMemoryError = 1,
        OpenInputError = 2,
        FindCodecError = 3,
        NoStreamsError = 4,
        OtherFFmpegError = 5,
        GraphicsDeviceError = 6,
        HapDecodeError = 7,
    }
}
