/*
 * Video pixel formats reported by Media. They decide whether the player converts a frame with
 * ColorConverter or returns the native texture directly.
 */
namespace ZenviNex.LanbeNia
{
    public enum PixelFormat
    {
        None = 0,
        RGB = 1,
        RGBA = 2,
        YCoCg = 3,
        YCoCgAndAlphaP = 4,
        Alpha = 5,
        YUV420P = 6,
        YUV420P10LE = 7,
        YUV422P10LE = 8,
        YUV420P12LE = 9,
        YUV444P12LE = 10,
        YUV444P16LE = 11,
        YUVA444P10LE = 12,
        YUVA444P16LE = 13,
    }
}
