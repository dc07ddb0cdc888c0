/*
 * Wraps one native media slot, whose id comes from CreateMedia at construction, and forwards its
 * controls and queries to the native library under that id. Size, frame count, duration and audio
 * presence are fetched anew through GetMediaInfo on each read. Events reach EventHandler only
 * through Update, which first advances the native player and then drains its event queue. Once a
 * frame exists, CreateExternalTextures wraps the native texture pointer in a Stride texture, and
 * Close drops that wrapper.
 */
using Stride.Graphics;
using System;

namespace ZenviNex.LanbeNia
{
    public class Media
    {
        /// <summary>
        /// Outcome of CreateExternalTextures: no native texture yet, a new wrapper built, or the
        /// existing wrapper still matches the native pointer.
        /// </summary>
        public enum CreateTexturesResult
        {
            NoTexture,
            SuccessNewTexture,
            SuccessSameTexture,
        }

        /// <summary>
        /// These three flags are read only when Open is called, which passes them on with its other
        /// arguments.
        /// </summary>
        public bool preloadToMemory;
        public bool openWithAudio;
        public bool playOnOpen;

        public event MediaEventHandler EventHandler;

        public int MediaId { get; } = NativeDll.CreateMedia();
        public Texture[] NativeTextures { get; private set; }
        /// <summary>
        /// Becomes true once CreateExternalTextures has wrapped a native texture, and false again
        /// after Close.
        /// </summary>
        public bool FirstVideoFrameUploaded => NativeTextures != null;

        public MediaState State => NativeDll.GetState(MediaId);
        /// <summary>
        /// Opening covers PreloadingToMemory and Opening, and IsOpened covers Paused, Playing and
        /// Stopped. A state in neither group, such as Closed, counts as neither.
        /// </summary>
        public bool IsOpening => State is MediaState.PreloadingToMemory or MediaState.Opening;
        /// <summary>
        /// Set for the duration of Close.
        /// </summary>
        public bool IsClosing { get; private set; }
        public bool IsOpened => State is MediaState.Paused or MediaState.Playing or MediaState.Stopped;
        public bool IsPlaying => State == MediaState.Playing;

        public float PlaybackSpeed { get => NativeDll.GetPlaybackSpeed(MediaId); set => NativeDll.SetPlaybackSpeed(MediaId, value); }
        public int Loops { get => NativeDll.GetLoops(MediaId); set => NativeDll.SetLoops(MediaId, value); }
        public int StartFrame { get => NativeDll.GetStartFrame(MediaId); set => NativeDll.SetStartFrame(MediaId, value); }
        public int EndFrame { get => NativeDll.GetEndFrame(MediaId); set => NativeDll.SetEndFrame(MediaId, value); }
        public bool FramedropEnabled { get => NativeDll.GetFramedropEnabled(MediaId); set => NativeDll.SetFramedropEnabled(MediaId, value); }

        public float CurrentTime => NativeDll.GetCurrentTime(MediaId);
        public int VideoCurrentFrame => NativeDll.GetVideoCurrentFrame(MediaId);
        public int LoopsSinceStart => NativeDll.GetLoopsSinceStart(MediaId);
        /// <summary>
        /// Not cached: every property below makes its own GetMediaInfo call and copies the whole
        /// struct.
        /// </summary>
        MediaInfo Info => NativeDll.GetMediaInfo(MediaId);
        public int VideoNumFrames => Info.NumFrames;
        public double VideoFramerate => Info.Framerate;
        public int VideoWidth => Info.Width;
        public int VideoHeight => Info.Height;
        public float DurationSeconds => Info.DurationSeconds;
        public bool HasAudio => Info.HasAudio;
        public PixelFormat VideoPixelFormat => Info.PixelFormat;

        /// <summary>
        /// Static because the audio format is set once for the whole library, with no media id.
        /// </summary>
        public static void SetAudioParams(SampleFormat sampleFormat, int sampleRate, int bufferSize, int channels) => NativeDll.SetAudioParams(sampleFormat, sampleRate, bufferSize, channels);

        public void Open(string path, SyncMode syncMode, int videoFrameQueueMemoryLimitMb, int packetQueuesMemoryLimitMb, GraphicsInterfaceDeviceType deviceType, IntPtr device, bool recreateTextures)
            => NativeDll.Open(MediaId, path, syncMode, videoFrameQueueMemoryLimitMb, packetQueuesMemoryLimitMb, deviceType, device, recreateTextures, preloadToMemory, openWithAudio, playOnOpen);

        public void Close()
        {
            IsClosing = true;
            NativeDll.Close(MediaId);
            // The wrapper is dropped, not disposed, so the next CreateExternalTextures builds a
            // new one.
            NativeTextures = null;
            IsClosing = false;
        }

        public void Update()
        {
            NativeDll.Update(MediaId);
            // Each polled event is handed to EventHandler; events are still consumed when no
            // handler is attached.
            while (NativeDll.PollEvent(MediaId, out var type, out var error))
                EventHandler?.Invoke(this, type, error);
        }

        public void Play() => NativeDll.Play(MediaId);
        public void Pause() => NativeDll.Pause(MediaId);
        /// <summary>
        /// Steps count from the frame reported now. For example, at frame 12 StepForward seeks to
        /// 13 and StepBackward seeks to 11.
        /// </summary>
        public void StepForward() => SeekToFrame(VideoCurrentFrame + 1);
        public void StepBackward() => SeekToFrame(VideoCurrentFrame - 1);
        public void SeekToFrame(int frame) => NativeDll.SeekToFrame(MediaId, frame);
        public void GetFramedropCount(out int early, out int late) => NativeDll.GetFramedropCount(MediaId, out early, out late);

        public CreateTexturesResult CreateExternalTextures(GraphicsDevice graphicsDevice)
        {
            // The format arrives as a DXGI format number, and Stride's PixelFormat values mirror
            // DXGI numbering, so the cast below keeps the format.
            var texture = NativeDll.GetTexture(MediaId, out var format);
            if (texture == IntPtr.Zero)
                return CreateTexturesResult.NoTexture;
            // Comparing pointers keeps the same wrapper while the library returns the same native
            // texture; a different pointer gets a new wrapper.
            if (NativeTextures?[0].NativePointer == texture)
                return CreateTexturesResult.SuccessSameTexture;
            // Wraps the existing native pointer instead of allocating, sized from the media info.
            NativeTextures = new[] { Texture.New2D(graphicsDevice, VideoWidth, VideoHeight, (Stride.Graphics.PixelFormat)format, texture) };
            return CreateTexturesResult.SuccessNewTexture;
        }
    }
}
