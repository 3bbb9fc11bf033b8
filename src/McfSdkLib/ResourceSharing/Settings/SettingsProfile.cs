/*
 * Holds the single settings cluster, which is created once with profile id 2.
 */
namespace McfSdkLib.ResourceSharing.Settings
{
    internal static class SettingsProfile
    {
        internal const int Id = 0x02;

        internal static SettingsCluster Settings = new SettingsCluster(Id);
    }
}
