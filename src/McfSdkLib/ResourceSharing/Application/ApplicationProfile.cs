/*
 * Profile 3 entry point that maps an application id to its cluster, with two preset clusters built
 * when the type initializes.
 */
namespace McfSdkLib.ResourceSharing.Application
{
    using McfSdkLib.Models.Enums;

    internal static class ApplicationProfile
    {
        internal const int Id = 3;

        internal static ApplicationCluster GetApplicationCluster(AppId appId)
        {
            // The enum value is narrowed to a byte, so it must lie within 0 to 255 to keep its
            // identity.
            return new ApplicationCluster(Id, (byte)appId);
        }

        internal static ApplicationCluster MultiControl = GetApplicationCluster(AppId.InputSharing);

        internal static ApplicationCluster ContinuitySDKTest = GetApplicationCluster(AppId.AppCollaboration);
    }
}
