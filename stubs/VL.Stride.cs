// Stand-in for the vvvv host's Stride binding (VL.Stride): one game for the app, and the draw context of the render context.
using Stride.Engine;
using Stride.Rendering;
using VL.Core;
using VL.Lib.Basics.Resources;

namespace VL.Stride
{
    public static class Resources
    {
        public static IResourceProvider<Game> GetGameProvider(NodeContext nodeContext) => ResourceProvider.NewPooledPerApp(nodeContext, () => new Game());
    }
}

namespace VL.Stride.Rendering
{
    public static class RenderContextExtensions
    {
        public static RenderDrawContext GetThreadContext(this RenderContext renderContext) => renderContext.DrawContext;
    }
}
