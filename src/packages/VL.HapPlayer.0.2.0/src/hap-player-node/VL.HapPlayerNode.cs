/*
 * Wraps a native LanbeNia Media object as a vvvv node that plays a file and returns a Stride
 * texture each frame. The constructor binds a render draw context from the node context and turns
 * on D3D11 multithread protection. It then loads the native plugin once per process and subscribes
 * to audio engine changes. Update runs open and close on background tasks, copies playback state
 * into the output properties, and picks the texture from a ColorConverter or the native textures.
 * The opening and closing flags are shared between those tasks and the main thread, and Update
 * returns null while a task is still pending.
 */
using ZenviNex.LanbeNia;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Graphics;
using Stride.Rendering;
using System;
using System.Threading.Tasks;
using VL.Audio;
using VL.Lib.Basics.Resources;
using VL.Stride.Rendering;
using PixelFormat = ZenviNex.LanbeNia.PixelFormat;

namespace VL.HapPlayer
{
    public class HapPlayer : IDisposable
    {
        public Media GetMedia()
        {
            return media;
        }

        public HapPlayer(VL.Core.NodeContext nodeContext)
        {
            // With no game provider in the node context the handle is null, and construction fails
            // with ServiceNotFoundException.
            renderDrawContextHandle = GetRenderDrawContextHandle(nodeContext) ?? throw new ServiceNotFoundException(typeof(IResourceProvider<global::Stride.Engine.Game>));

            GraphicsDevice graphicsDevice = renderDrawContextHandle.Resource.GraphicsDevice;
            var nativeDevice = graphicsDevice.GetNativeDevice();
            if (nativeDevice is Device nativeD3D11Device)
            {
                // Media.Open later gets this device's native pointer from inside Task.Run, so the
                // device is switched to multithread-protected mode if it is not already.
                var multiThread = nativeD3D11Device.QueryInterface<DeviceMultithread>();
                if (!multiThread.GetMultithreadProtected())
                    multiThread.SetMultithreadProtected(true);
            }

            // The static lock and flag make NativeDll.Initialize and VVVVPluginLoad run once per
            // process, even when several players are constructed at the same time.
            lock (nativePluginInitializeLock)
            {
                if (!isNativePluginInitialized)
                {
                    NativeDll.Initialize();
                    NativeDll.VVVVPluginLoad(GraphicsInterfaceDeviceType.Unknown, IntPtr.Zero);
                    isNativePluginInitialized = true;
                }
            }

            // Both events go to the same handler, which pushes the engine's current sample rate,
            // buffer size and channel count to Media.
            AudioService.Engine.Settings.SampleRateChanged += AudioEngine_ParamsChanged;
            AudioService.Engine.Settings.BufferSizeChanged += AudioEngine_ParamsChanged;
        }

        // Unfortunately the GraphicsDevice instance is too late - getting out of the node context is required.
        private static IResourceHandle<RenderDrawContext> GetRenderDrawContextHandle(VL.Core.NodeContext nodeContext) => VL.Stride.Resources.GetGameProvider(nodeContext)?.Bind(g =>
            RenderContext.GetShared(g.Services).GetThreadContext()).GetHandle();

        void SetAudioParams()
        {
            // If no output channels are open there is nothing to configure, and the previous audio
            // parameters stay in place.
            if (AudioService.Engine == null || AudioService.Engine.CurrentOpenOutputChannels == 0)
                return;

            var sampleRate = AudioService.Engine.Settings.SampleRate;
            var numChannels = AudioService.Engine.CurrentOpenOutputChannels;
            var bufferSize = AudioService.Engine.Settings.BufferSize;
            Media.SetAudioParams(SampleFormat.Float, sampleRate, bufferSize, numChannels);
        }

        protected virtual void AudioEngine_ParamsChanged(object sender, EventArgs e) => SetAudioParams();

        /// <summary>
        /// The setter acts on the media at once, and the stored value also becomes playOnOpen for
        /// the next opened media and decides whether DoSeek and Loop resume playback.
        /// </summary>
        public bool Play { private get => play; set { if (value) media.Play(); else media.Pause(); play = value; } }


        public float Speed { get => media.PlaybackSpeed; set => media.PlaybackSpeed = value; }

        /// <summary>
        /// The assigned value is not read: any assignment seeks when the current frame differs from
        /// SeekFrame and EndFrame is below VideoNumFrames + 1. Playback resumes afterwards when
        /// Play is set.
        /// </summary>
        public bool DoSeek { set { if (media.VideoCurrentFrame != SeekFrame && media.EndFrame < media.VideoNumFrames + 1) { media.SeekToFrame(SeekFrame); if (Play) media.Play(); } } }

        /// <summary>
        /// A negative Loops count reads as looping; setting true stores -1 and false stores 1. The
        /// cached _loop is reapplied when a new media reports Opened.
        /// </summary>
        public bool Loop { get => media.Loops < 0; set { media.Loops = value ? -1 : 1; _loop = value; if (play) media.Play(); } }
        /// <summary>
        /// _startFrame and _endFrame are kept so OnMediaEvent can reapply them to each newly opened
        /// media.
        /// </summary>
        public int StartFrame { get => media.StartFrame; set { media.StartFrame = value; _startFrame = value; } }
        public int EndFrame { get => media.EndFrame; set { media.EndFrame = value; _endFrame = value; } }
        public bool EnableFramedrop { get => media.FramedropEnabled; set => media.FramedropEnabled = value; }

        // Outputs
        public float Duration { get; private set; }
        public int FrameCount { get; private set; }
        public float Framerate { get; private set; }
        public Vector2 Size { get; private set; }
        public bool HasAudio { get; private set; }

        public bool Opened { get; private set; }
        public string StateString { get; private set; }
        public string ErrorString { get; private set; }

        public float CurrentTime { get; private set; }
        public int CurrentFrame { get; private set; }
        public int NumberOfLoopsSinceStart { get; private set; }
        public int EarlyDrops { get; private set; }
        public int LateDrops { get; private set; }
        public bool Playing { get; private set; }

        public int FrameQueueRemaining { get; private set; }


        // bool because we can't run the video as SRV - dll has to register custom pixel shader
        bool textureAssigned = false;
        /// <summary>
        /// Set by the close continuation or after a finished open, and consumed once on the main
        /// thread in Update.
        /// </summary>
        bool needUpdateInfo = false;

        /// <summary>
        /// Each Ongoing flag is set on the main thread when its task starts, and its TaskFinished
        /// flag is set by the task's continuation. Update clears both once the media reports Opened
        /// or Closed.
        /// </summary>
        bool openingOngoing = false;
        bool openingTaskFinished = false;
        bool closingOngoing = false;
        bool closingTaskFinished = false;

        public Texture Update()
        {
            var graphicsDevice = renderDrawContextHandle.Resource.GraphicsDevice;

            // open/close logic
            if (Open && !media.IsOpening && !media.IsClosing)
            {
                openingOngoing = true;

                // The background task frees the textures, closes the old media and builds a new
                // Media from the current inputs. It attaches the event handler and opens the file
                // on the D3D11 device. ContinueWith runs whether or not the task faulted.
                Task.Run(() =>
                {
                    ClearResources(clearColorConverter: true);

                    media.Close();

                    // The media field is replaced from the worker thread, so the main thread keeps
                    // using the old instance until this assignment happens.
                    media = new Media()
                    {
                        preloadToMemory = this.PreloadToMemory,
                        openWithAudio = this.EnableAudio,
                        playOnOpen = this.Play
                    };

                    // must recreate textures only on openAsync, must create textures sync on device (context!)
                    eventHandler = OnMediaEvent;
                    media.EventHandler += eventHandler;

                    var device3d11 = graphicsDevice.GetNativeDevice() as Device;
                    media.Open(Path, SyncMode.SyncAudioMaster, VideoFrameQueueMemoryLimitMb, PacketQueuesMemoryLimitMb, GraphicsInterfaceDeviceType.D3D11, device3d11.NativePointer, true);

                }).ContinueWith(antecedent => { openingTaskFinished = true; });
            }
            if (Close && !media.IsOpening && !media.IsClosing)
            {
                closingOngoing = true;

                // When closing, textures are released on the calling thread before the background
                // close starts.
                ClearResources(clearColorConverter: true);

                Task.Run(() =>
                {
                    media.Close();

                }).ContinueWith(antecedent => { needUpdateInfo = true; closingTaskFinished = true; });
            }

            if (NextFrame) media.StepForward();
            if (PrevFrame) media.StepBackward();


            // While a task is pending, media.Update and all output refreshes are skipped.
            if ((openingOngoing && !openingTaskFinished) || (closingOngoing && !closingTaskFinished))
            {
                return null;
            }

            media.Update();

            // If the task has finished but the media is not opened yet, both flags stay set and
            // this check repeats on the next tick.
            if (openingTaskFinished && media.IsOpened)
            {
                // update all inspector related vars on main thread - copy their values from media (e.g. Open -> Opened)
                needUpdateInfo = true;
                openingOngoing = false;
                openingTaskFinished = false;
            }
            if (closingTaskFinished && media.State == MediaState.Closed)
            {
                closingOngoing = false;
                closingTaskFinished = false;
            }

            if (needUpdateInfo)
            {
                UpdateInfoForMedia();
                needUpdateInfo = false;
            }

            // the rest of the things that are nice to have updated each tick
            CurrentTime = media.CurrentTime;
            CurrentFrame = media.VideoCurrentFrame;
            NumberOfLoopsSinceStart = media.LoopsSinceStart;
            media.GetFramedropCount(out int early, out int late);
            EarlyDrops = early;
            LateDrops = late;
            Playing = media.IsPlaying;

            // Only the remaining frame count is published; the decode and display indices are not
            // used.
            NativeDll.DebugGetFrameQueueParams(media.MediaId, out int remainingCount, out int decodeIndex, out int displayIndex, out int maxDisplayIndex);
            FrameQueueRemaining = remainingCount;


            if (!media.IsOpened)
                return null;


            // update media index if audio is used
            NativeDll.UpdateDisplayedFrameIndex(media.MediaId);


            // A new texture set resets textureAssigned so the frame gets reselected.
            // SuccessSameTexture keeps the current frame.
            var result = media.CreateExternalTextures(graphicsDevice);
            if (result == Media.CreateTexturesResult.SuccessNewTexture)
                textureAssigned = false;
            // Frame selection runs once per texture set, and only after the first video frame has
            // been uploaded.
            if (!textureAssigned && media.FirstVideoFrameUploaded && result != Media.CreateTexturesResult.SuccessSameTexture)
            {
                if (colorConverter == null)
                    colorConverter = new ColorConverter();

                // currentVideoFrame will not change for as long as there is such a ref in some node
                // it changes through dereferencing in ResourceHandles
                // therefore it is safe to use the reference directly for as long it is used
                switch (media.VideoPixelFormat)
                {
                    // YCoCg formats always go through the ColorConverter. RGB, RGBA and Alpha go
                    // through it only when ConvertToDynamicTexture is set. The listed YUV formats
                    // use the native texture as is.
                    case PixelFormat.YCoCg:
                    case PixelFormat.YCoCgAndAlphaP:
                        currentVideoFrame = colorConverter.Apply(renderDrawContextHandle.Resource, media, media.VideoPixelFormat);
                        break;
                    case PixelFormat.RGB:
                    case PixelFormat.RGBA:
                    case PixelFormat.Alpha:
                        if (ConvertToDynamicTexture)
                        {
                            currentVideoFrame = colorConverter.Apply(renderDrawContextHandle.Resource, media, media.VideoPixelFormat);
                        }
                        else
                        {
                            currentVideoFrame = media.NativeTextures[0];
                        }
                        break;
                    case PixelFormat.YUV420P:
                    case PixelFormat.YUV422P10LE:
                    case PixelFormat.YUV420P12LE:
                    case PixelFormat.YUV444P12LE:
                    case PixelFormat.YUV444P16LE:
                    case PixelFormat.YUVA444P10LE:
                    case PixelFormat.YUVA444P16LE:
                        currentVideoFrame = media.NativeTextures[0];
                        break;
                    // Formats without a case, such as YUV420P10LE, only log an error; the previous
                    // frame stays and textureAssigned is still set.
                    default:
                        ZenviNex.LanbeNia.Debug.LogError("HapPlayerNode: unknown pixel format " + media.VideoPixelFormat);
                        break;
                }

                textureAssigned = true;
            }

            return currentVideoFrame;
        }


        #region Media methods

        /// <summary>
        /// Restores the outputs to their closed, error-free defaults.
        /// </summary>
        void ResetOutputForMedia()
        {
            Opened = false;
            Duration = 0;
            FrameCount = 0;
            Framerate = 0;
            Size = new Vector2();
            HasAudio = false;
            StateString = MediaState.Closed.ToString();
            ErrorString = MediaError.NoError.ToString();
        }

        /// <summary>
        /// Fills the outputs from the media, or resets them when there is no media or it is not
        /// opened. ErrorString is left as OnMediaEvent set it.
        /// </summary>
        void UpdateInfoForMedia()
        {
            if (media == null || !media.IsOpened)
            {
                ResetOutputForMedia();
                return;
            }

            Opened = true;
            Duration = media.DurationSeconds;
            FrameCount = media.VideoNumFrames;
            Framerate = (float)media.VideoFramerate;
            Size = new Vector2(media.VideoWidth, media.VideoHeight);
            HasAudio = media.HasAudio;
            StateString = media.State.ToString();
        }

        /// <summary>
        /// Destroyed detaches the handler and stops there. Opened reapplies the cached loop and
        /// frame range through the property setters, which also restart playback if play is set.
        /// OpenFailed and PlaybackErrorOccured clear Opened and publish the error, and every other
        /// event resets ErrorString to NoError.
        /// </summary>
        void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error)
        {
            var senderMedia = (Media)sender;

            if (type == MediaEvent.Type.Destroyed)
            {
                senderMedia.EventHandler -= eventHandler;
                eventHandler = null;
                return;
            }

            if (type == MediaEvent.Type.Opened)
            {
                Loop = _loop;
                StartFrame = _startFrame;
                EndFrame = _endFrame;
            }

            // A Closed event leaves StateString unchanged.
            if (type != MediaEvent.Type.Closed)
                StateString = senderMedia.State.ToString();

            if (type == MediaEvent.Type.PlaybackErrorOccured || type == MediaEvent.Type.OpenFailed)
            {
                Opened = false;
                ErrorString = error.ToString();
            }
            else
                ErrorString = MediaError.NoError.ToString();
        }

        /// <summary>
        /// Called from the open task, from the close path on the calling thread, and from Dispose.
        /// Passing false keeps the converter for reuse.
        /// </summary>
        public void ClearResources(bool clearColorConverter)
        {
            currentVideoFrame?.Dispose();
            currentVideoFrame = null;

            if (clearColorConverter)
            {
                colorConverter?.Dispose();
                colorConverter = null;
            }
        }


        #endregion

        #region private members

        private static readonly object nativePluginInitializeLock = new object();

        readonly IResourceHandle<RenderDrawContext> renderDrawContextHandle;

        private Texture currentVideoFrame;
        private ColorConverter colorConverter;

        MediaEventHandler eventHandler;

        /// <summary>
        /// Shared by every player in the process and guarded by nativePluginInitializeLock.
        /// </summary>
        static bool isNativePluginInitialized;
        #endregion




        #region Inputs

        public string Path;
        public bool PreloadToMemory = false;
        public bool EnableAudio = true;

        public bool Open;
        public bool Close;
        /// <summary>
        /// -1 is passed unchanged to Media.Open as the queue memory limit.
        /// </summary>
        public int VideoFrameQueueMemoryLimitMb = -1;
        public int PacketQueuesMemoryLimitMb = -1;

        bool play;
        public int SeekFrame = 0;

        public bool NextFrame = false;
        public bool PrevFrame = false;

        /// <summary>
        /// Starts as an unopened Media so Update can query it before any file is opened.
        /// </summary>
        Media media = new Media();

        bool _loop = true;
        /// <summary>
        /// -1 is the value reapplied to StartFrame and EndFrame when no range has been set.
        /// </summary>
        int _startFrame = -1;
        int _endFrame = -1;

        public bool ConvertToDynamicTexture = false;

        #endregion


        /// <summary>
        /// Unsubscribes from the audio events, frees the textures, detaches and closes the media,
        /// then releases the render context handle.
        /// </summary>
        public void Dispose()
        {
            AudioService.Engine.Settings.SampleRateChanged -= AudioEngine_ParamsChanged;
            AudioService.Engine.Settings.BufferSizeChanged -= AudioEngine_ParamsChanged;
            ClearResources(clearColorConverter: true);
            media.EventHandler -= eventHandler;
            media.Close();
            renderDrawContextHandle.Dispose();
        }
    }
}
