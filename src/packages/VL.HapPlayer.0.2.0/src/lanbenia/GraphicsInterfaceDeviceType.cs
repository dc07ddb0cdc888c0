/*
 * Graphics API identifiers for the native library; the player passes Unknown at plugin load and
 * D3D11 when opening.
 */
namespace ZenviNex.LanbeNia
{
    public enum GraphicsInterfaceDeviceType
    {
        Unknown = 0,
        D3D9 = 1,
        D3D11 = 2,
        D3D12 = 3,
        OpenGL = 4,
        Metal = 5,
        Vulkan = 6,
        PS4 = 7,
    }
}
