/*
 * Clock modes for the native library's playback synchronization; the player opens every file with
 * SyncAudioMaster.
 */
namespace ZenviNex.LanbeNia
{
    public enum SyncMode
    {
        SyncNone = 0,
        SyncAudioMaster = 1,
        SyncVideoMaster = 2,
        SyncExternalClock = 3,
        SyncExternalClockValue = 4,
        SyncExternalFrameIndexQueue = 5,
    }
}
