/*
 * Nests two handler delegates: init completion with two CoreResult values, and an app action
 * change with a device id and ActionInfo.
 */
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Utility
{
    public class UtilityEvents
    {
        public delegate void InitCompletedEventHandler(CoreResult result, CoreResult bgPermissionStatus);
        public delegate void AppActionChangedEventHandler(string deviceId, ActionInfo actionInfo);
    }
}
