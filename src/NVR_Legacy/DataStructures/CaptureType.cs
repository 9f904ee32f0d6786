/*
 * Lists capture source kinds, whose implicit values run from zero to four.
 */
namespace Safeguard.NVR.Core.LegacyInteractions
{
    public enum PWACaptureType
    {
        IPCamera,
        Virtual,
        Encoder,
        NVR,
        File
    }
}
