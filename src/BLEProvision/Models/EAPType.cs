/*
 * Lists five named integer codes, zero through four; an unset EAPType defaults to GCT, which is
 * zero.
 */
namespace BLEProvision.Models
{
    enum EAPType
    {
        GCT = 0,
        MSCHAPV2 = 1,
        FAST = 2,

        LEAP = 3,

        EAP = 4
    }
}
