/*
 * Drives one player over the movie named by the first argument for 241 updates about 16 ms apart,
 * closes it at update 200, and prints its state, timing and texture every 20th update.
 */
using System;
using System.Threading;
using VL.Core;
using VL.HapPlayer;

var factory = new VLFactory();
factory.Load(typeof(HapPlayer).Assembly);

var player = new HapPlayer(new NodeContext()) { Path = args[0], Open = true, Play = true };
for (int frame = 0; frame <= 240; frame++)
{
    player.Close = frame == 200;
    var texture = player.Update();
    // Open stays true for the first Update only.
    player.Open = false;
    if (frame % 20 == 0)
        Console.WriteLine($"{frame}: {player.StateString} {player.ErrorString} {player.Size} {player.Framerate} fps {player.FrameCount} frames {player.Duration} s audio {player.HasAudio}, "
            + $"time {player.CurrentTime:0.00} frame {player.CurrentFrame} loops {player.NumberOfLoopsSinceStart} playing {player.Playing}, texture {texture?.Width}x{texture?.Height} {texture?.Format}");
    Thread.Sleep(16);
}
player.Dispose();
