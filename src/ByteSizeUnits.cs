/*
 * Byte size units from Bytes up to YB, plus an Automatic value of -1.
 */
namespace RocketHelpers
{
    public enum ByteSizeUnits
    {
        Automatic = -1,
        Bytes,
        KB,
        MB,
        GB,
        TB,
        PB,
        EB,
        ZB,
        YB,
        MaxValue = YB,
    }
}
