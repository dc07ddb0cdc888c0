/*
 * Creates one RGBA texture, sized from the media passed on the first call. On every call it points
 * the native library's conversion for that media and pixel format at this texture and returns it.
 * Dispose frees it.
 */
using Stride.Graphics;
using Stride.Rendering;
using System;
using ZenviNex.LanbeNia;

namespace VL.HapPlayer
{
    public class ColorConverter : IDisposable
    {
        Texture convertedTexture;

        public Texture Apply(RenderDrawContext renderDrawContext, Media media, ZenviNex.LanbeNia.PixelFormat pixelFormat)
        {
            convertedTexture ??= Texture.New2D(renderDrawContext.GraphicsDevice, media.VideoWidth, media.VideoHeight, global::Stride.Graphics.PixelFormat.R8G8B8A8_UNorm);
            NativeDll.SetConversionTarget(media.MediaId, pixelFormat, convertedTexture.NativePointer);
            return convertedTexture;
        }

        public void Dispose() => convertedTexture?.Dispose();
    }
}
