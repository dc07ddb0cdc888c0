/*
 * Registers a per-app pooled D3D11 hardware device with video and BGRA support as the
 * IResourceProvider<Device> service. Registration happens only when no such provider is registered
 * yet.
 */
using SharpDX.Direct3D11;
using VL.Core;
using VL.Core.CompilerServices;
using VL.Lib.Basics.Resources;

[assembly: AssemblyInitializer(typeof(VL.HapPlayer.Initialization))]

namespace VL.HapPlayer
{
    public sealed class Initialization : AssemblyInitializer<Initialization>
    {
        protected override void RegisterServices(IVLFactory factory)
        {
            if (!factory.HasService<NodeContext, IResourceProvider<Device>>())
            {
                factory.RegisterService((NodeContext nodeContext) => ResourceProvider.NewPooledPerApp(nodeContext, () => new Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport)));
            }
        }
    }
}
