/*
 * Declares the P/Invoke surface of the native LanbeNia player library and the MediaInfo struct it
 * returns by value. Apart from Initialize, VVVVPluginLoad, CreateMedia and SetAudioParams, every
 * call takes the integer id that CreateMedia hands out, so each media addresses its own native
 * player. The imports use DllImport defaults: strings go as ANSI, bools as 4-byte Win32 BOOLs, and
 * the calling convention is the platform default.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenviNex.LanbeNia
{
    /// <summary>
    /// Fields are laid out sequentially in this order. The bool makes the struct non-blittable, so
    /// it is marshaled field by field, and the bool maps to a 4-byte BOOL that the native struct
    /// must match.
    /// </summary>
    public struct MediaInfo
    {
        public int Width, Height, NumFrames;
        public bool HasAudio;
        public PixelFormat PixelFormat;
        public float DurationSeconds;
        public double Framerate;
    }

    public static class NativeDll
    {
        /// <summary>
        /// Given without an extension, so the runtime resolves the platform's library file name,
        /// for example LanbeNia.dll on Windows.
        /// </summary>
        const string Library = "LanbeNia";

        [DllImport(Library)] public static extern void Initialize();
        [DllImport(Library)] public static extern void VVVVPluginLoad(GraphicsInterfaceDeviceType deviceType, IntPtr interfaces);
        [DllImport(Library)] public static extern int CreateMedia();
        /// <summary>
        /// The three trailing flags are Media's public fields, read at the time of the call.
        /// </summary>
        [DllImport(Library)] public static extern void Open(int mediaId, string path, SyncMode syncMode, int videoFrameQueueMemoryLimitMb, int packetQueuesMemoryLimitMb, GraphicsInterfaceDeviceType deviceType, IntPtr device, bool recreateTextures, bool preloadToMemory, bool openWithAudio, bool playOnOpen);
        [DllImport(Library)] public static extern void Close(int mediaId);
        [DllImport(Library)] public static extern void Update(int mediaId);
        /// <summary>
        /// Returns true when an event was dequeued into type and error; Media.Update keeps calling
        /// it until it returns false.
        /// </summary>
        [DllImport(Library)] public static extern bool PollEvent(int mediaId, out MediaEvent.Type type, out MediaError error);
        [DllImport(Library)] public static extern void Play(int mediaId);
        [DllImport(Library)] public static extern void Pause(int mediaId);
        [DllImport(Library)] public static extern void SeekToFrame(int mediaId, int frame);
        [DllImport(Library)] public static extern float GetPlaybackSpeed(int mediaId);
        [DllImport(Library)] public static extern void SetPlaybackSpeed(int mediaId, float speed);
        [DllImport(Library)] public static extern int GetLoops(int mediaId);
        [DllImport(Library)] public static extern void SetLoops(int mediaId, int loops);
        [DllImport(Library)] public static extern int GetStartFrame(int mediaId);
        [DllImport(Library)] public static extern void SetStartFrame(int mediaId, int frame);
        [DllImport(Library)] public static extern int GetEndFrame(int mediaId);
        [DllImport(Library)] public static extern void SetEndFrame(int mediaId, int frame);
        [DllImport(Library)] public static extern bool GetFramedropEnabled(int mediaId);
        [DllImport(Library)] public static extern void SetFramedropEnabled(int mediaId, bool enabled);
        [DllImport(Library)] public static extern void GetFramedropCount(int mediaId, out int early, out int late);
        /// <summary>
        /// The native integer return is read directly as a MediaState value.
        /// </summary>
        [DllImport(Library)] public static extern MediaState GetState(int mediaId);
        [DllImport(Library)] public static extern float GetCurrentTime(int mediaId);
        [DllImport(Library)] public static extern int GetVideoCurrentFrame(int mediaId);
        [DllImport(Library)] public static extern int GetLoopsSinceStart(int mediaId);
        /// <summary>
        /// Returned by value, so the native struct must match MediaInfo's layout.
        /// </summary>
        [DllImport(Library)] public static extern MediaInfo GetMediaInfo(int mediaId);
        [DllImport(Library)] public static extern void DebugGetFrameQueueParams(int mediaId, out int remainingCount, out int decodeIndex, out int displayIndex, out int maxDisplayIndex);
        [DllImport(Library)] public static extern void UpdateDisplayedFrameIndex(int mediaId);
        /// <summary>
        /// Returns IntPtr.Zero when there is no frame texture yet, which Media treats as no
        /// texture; otherwise it also fills in the texture's format.
        /// </summary>
        [DllImport(Library)] public static extern IntPtr GetTexture(int mediaId, out int dxgiFormat);
        /// <summary>
        /// Sets the texture that the library converts this media's frames into, given the source
        /// pixel format; ColorConverter passes its RGBA texture here.
        /// </summary>
        [DllImport(Library)] public static extern void SetConversionTarget(int mediaId, PixelFormat pixelFormat, IntPtr texture);
        [DllImport(Library)] public static extern void SetAudioParams(SampleFormat sampleFormat, int sampleRate, int bufferSize, int channels);
    }
}
