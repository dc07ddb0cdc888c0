// Stand-in for the Stride renderer: game, render context, a graphics device over the COM object of D3D11Device.c,
// and textures that hold no pixels.
using SharpDX.Direct3D11;
using Stride.Core;
using Stride.Graphics;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stride.Engine
{
    public class Game
    {
        public ServiceRegistry Services { get; } = new ServiceRegistry();
    }
}

namespace Stride.Rendering
{
    public class RenderContext : IService
    {
        public static IService NewInstance(IServiceRegistry services) => new RenderContext();

        public static RenderContext GetShared(IServiceRegistry services) => services.GetOrCreate<RenderContext>();

        public RenderDrawContext DrawContext { get; } = new RenderDrawContext();
    }

    public class RenderDrawContext
    {
        public GraphicsDevice GraphicsDevice { get; } = new GraphicsDevice();
    }
}

namespace Stride.Graphics
{
    public enum PixelFormat
    {
        R8G8B8A8_UNorm = 28,
    }

    public class Texture : DisposeBase
    {
        static long lastHandle;

        public int Width { get; init; }
        public int Height { get; init; }
        public PixelFormat Format { get; init; }
        public IntPtr NativePointer { get; init; }

        /// <summary>
        /// Unlike Stride, which allocates a GPU texture, this stub takes the next counter value as
        /// NativePointer when no native pointer is given.
        /// </summary>
        public static Texture New2D(GraphicsDevice device, int width, int height, PixelFormat format, IntPtr nativePointer = 0)
            => new Texture { NativePointer = nativePointer != 0 ? nativePointer : (IntPtr)Interlocked.Increment(ref lastHandle), Width = width, Height = height, Format = format };
    }

    public class GraphicsDevice
    {
        readonly Device nativeDevice = new Device(CreateDevice());

        [DllImport("D3D11Device")]
        static extern IntPtr CreateDevice();

        public object GetNativeDevice() => nativeDevice;
    }
}
