/*
 * Exercises the player node against the native library and the files in the movies folder, driving
 * it as a host would: set input fields, then call Update. The Open helper sets a path, pulses the
 * Open input and spins Update for up to 5 s until StateString is non-null. Run spins Update for a
 * time or until a condition holds, and Bang raises a bool input for exactly one Update. The
 * results depend on wall-clock timing and on the movies' contents, which the asserted numbers
 * describe.
 */
using SharpDX.Direct3D11;
using Stride.Core.Mathematics;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using VL.Audio;
using VL.Core;
using VL.Lib.Basics.Resources;
using Xunit;
using ZenviNex.LanbeNia;
using PixelFormat = Stride.Graphics.PixelFormat;

namespace VL.HapPlayer.Tests
{
    public class HapPlayerTests
    {
        /// <summary>
        /// Reads back the library's four audio parameters in the order sample format, rate, buffer
        /// size, channels, which is how the assertions index them.
        /// </summary>
        [DllImport("LanbeNia")]
        static extern void GetAudioParams(int[] audioParams);

        static HapPlayer Open(string movie, bool play = false, bool convert = false)
        {
            var player = new HapPlayer(new NodeContext()) { Path = "movies/" + movie, Play = play, ConvertToDynamicTexture = convert };
            // The field is passed by ref so that Bang writes the player's public input directly.
            Bang(player, ref player.Open);
            Run(player, 5000, () => player.StateString != null);
            return player;
        }

        /// <summary>
        /// SpinUntil calls the lambda repeatedly until it returns true or time runs out. With no
        /// condition the lambda always returns false, so Run updates for the full duration, and a
        /// timeout does not fail a test because the result is ignored.
        /// </summary>
        static void Run(HapPlayer player, int milliseconds, Func<bool> until = null) => SpinWait.SpinUntil(() =>
        {
            player.Update();
            return until?.Invoke() == true;
        }, milliseconds);

        /// <summary>
        /// A value set here is seen by exactly one Update, like a one-frame trigger.
        /// </summary>
        static void Bang(HapPlayer player, ref bool pin)
        {
            pin = true;
            player.Update();
            pin = false;
        }

        [Fact]
        public void InitializationRegistersTheDeviceProviderOnce()
        {
            var factory = new VLFactory();
            factory.Load(typeof(HapPlayer).Assembly);
            factory.Load(typeof(HapPlayer).Assembly);
            // Loading twice must not throw, although VLFactory's dictionary rejects a second
            // registration of the same pair, so the second load must skip registering.
            Assert.True(factory.HasService<NodeContext, IResourceProvider<Device>>());
        }

        [Fact]
        public void OpenReadsTheMovieOrNamesTheError()
        {
            using var player = Open("hap_q.mov");
            // Describes hap_q.mov: 20 frames at 10 fps make the 2 s duration, 64x32 pixels, with
            // audio. Without Play it is expected to end up Paused.
            Assert.Equal((true, 2f, 20, 10f, new Vector2(64, 32), true, "Paused"), (player.Opened, player.Duration, player.FrameCount, player.Framerate, player.Size, player.HasAudio, player.StateString));
            using var failed = Open("missing.mov");
            // A missing file still yields a non-null StateString, so Open returns, and the failure
            // shows as state Error with error OpenInputError.
            Assert.Equal((false, "Error", "OpenInputError"), (failed.Opened, failed.StateString, failed.ErrorString));
        }

        [Fact]
        public void PlayPauseAndSpeedFollowTheClockAndFramedropFiguresComeFromThePlugin()
        {
            using var player = Open("hap.mov");
            player.Speed = 3;
            player.Play = true;
            player.EnableFramedrop = true;
            // At speed 3, about 0.3 s of wall time should move media time to roughly 0.9 s; the
            // ranges allow for startup delay and timer jitter.
            Run(player, 300);
            Assert.Equal((true, true, 0, 0, 0), (player.Playing, player.EnableFramedrop, player.EarlyDrops, player.LateDrops, player.FrameQueueRemaining));
            Assert.InRange(player.CurrentTime, 0.65f, 1.2f);
            Assert.InRange(player.CurrentFrame, 6, 10);
            player.Play = false;
            // One Update applies Play = false before the time is sampled; after that the clock
            // must not move at all.
            player.Update();
            var time = player.CurrentTime;
            Run(player, 100);
            Assert.Equal((false, time), (player.Playing, player.CurrentTime));
        }

        [Fact]
        public void SeekAndStepMoveTheFrame()
        {
            using var player = Open("hap.mov");
            // Seeking to 12, then stepping forward once and back once, is expected to report frame
            // 13 and then frame 12.
            player.SeekFrame = 12;
            player.DoSeek = true;
            Bang(player, ref player.NextFrame);
            var next = player.CurrentFrame;
            Bang(player, ref player.PrevFrame);
            Assert.Equal((13, 12), (next, player.CurrentFrame));
        }

        [Fact]
        public void LoopWrapsTheSegmentAndStopsAtItsEndWithoutLoop()
        {
            using var player = Open("hap.mov", play: true);
            player.StartFrame = 2;
            player.EndFrame = 4;
            player.Speed = 4;
            var frames = new SortedSet<int>();
            // The frame is added before && false, and the condition stays false, so Run collects
            // every reported frame for the full 400 ms.
            Run(player, 400, () => frames.Add(player.CurrentFrame) && false);
            // With the segment 2 to 4 at speed 4, only frames 2, 3 and 4 may appear, and the loop
            // count must reach at least 2 in that time.
            Assert.Equal(new[] { 2, 3, 4 }, frames);
            Assert.InRange(player.NumberOfLoopsSinceStart, 2, 20);
            player.Loop = false;
            Run(player, 200);
            // With Loop off, the player must stop on the segment's last frame, 4.
            Assert.Equal((false, 4), (player.Playing, player.CurrentFrame));
        }

        /// <summary>
        /// hap_q.mov is expected to be converted even without a request, and hap.mov only when
        /// ConvertToDynamicTexture is set. "Converted" means the output is an RGBA texture other
        /// than the native one.
        /// </summary>
        [Theory]
        [InlineData("hap_q.mov", false, true)]
        [InlineData("hap.mov", false, false)]
        [InlineData("hap.mov", true, true)]
        public void FrameComesAsTexture(string movie, bool convert, bool converted)
        {
            using var player = Open(movie, convert: convert);
            var texture = player.Update();
            Assert.Equal((64, 32), (texture.Width, texture.Height));
            Assert.Equal(converted, texture != player.GetMedia().NativeTextures[0] && texture.Format == PixelFormat.R8G8B8A8_UNorm);
            // While paused, a second Update must return the very same texture object.
            Assert.Same(texture, player.Update());
        }

        [Fact]
        public void CloseResetsTheOutputsAndFreesTheTexture()
        {
            using var player = Open("hap_q.mov");
            var texture = player.Update();
            Bang(player, ref player.Close);
            Run(player, 5000, () => player.StateString == "Closed");
            // The texture obtained before Close must be disposed by the close, and Update must
            // then return null.
            Assert.Equal((false, 0, true, null), (player.Opened, player.FrameCount, texture.IsDisposed, player.Update()));
        }

        [Fact]
        public void AudioParamsFollowTheEngineUntilDispose()
        {
            // Not in a using block, because the test disposes the player midway and checks its
            // state afterwards.
            var player = Open("hap_q.mov");
            var texture = player.Update();
            // Engine channels, sample rate and buffer size must reach the library, and the sample
            // format is expected to be Float.
            AudioService.Engine.CurrentOpenOutputChannels = 2;
            AudioService.Engine.Settings.SampleRate = 48000;
            AudioService.Engine.Settings.BufferSize = 256;
            var audioParams = new int[4];
            GetAudioParams(audioParams);
            Assert.Equal(new[] { (int)SampleFormat.Float, 48000, 256, 2 }, audioParams);
            Assert.True(player.GetMedia().HasAudio);
            player.Dispose();
            // Changed after Dispose, so the library must still hold 48000 once the player stops
            // following the engine.
            AudioService.Engine.Settings.SampleRate = 22050;
            GetAudioParams(audioParams);
            Assert.Equal((48000, true, MediaState.Closed), (audioParams[1], texture.IsDisposed, player.GetMedia().State));
        }
    }
}
