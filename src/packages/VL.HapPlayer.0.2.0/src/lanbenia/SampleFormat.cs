/*
 * Audio sample layouts for the native library. The player always passes Float to
 * Media.SetAudioParams, and Unknown is -1.
 */
namespace ZenviNex.LanbeNia
{
    public enum SampleFormat
    {
        Unknown = -1,
        Unsigned8 = 0,
        Signed16 = 1,
        Signed32 = 2,
        Float = 3,
        Double = 4,
        Unsigned8_Planar = 5,
        Signed16_Planar = 6,
        Signed32_Planar = 7,
        Float_Planar = 8,
        Double_Planar = 9,
        Count = 10,
    }
}
