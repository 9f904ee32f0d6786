/*
 * Three image-saving modes; SaveOnMotion, listed first, is the zero default.
 */
namespace Safeguard.NVR.Core.LegacyInteractions
{
    public enum ImageSaveType
    {
        SaveOnMotion,
        SaveContinously,
        SaveNever
    }
}
