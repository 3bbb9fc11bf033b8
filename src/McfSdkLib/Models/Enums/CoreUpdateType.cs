/*
 * Result of the core install check; CoreNotInstalled is 0 and so the default value.
 */
namespace McfSdkLib.Models.Enums
{
    public enum CoreUpdateType
    {
        CoreNotInstalled = 0,
        UnableToCheckCoreVersion = 1,
        MustUpdate = 2,
        UpToDate = 3
    }
}
