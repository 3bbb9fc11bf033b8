/*
 * Delegate signatures for core-wide events raised through IMcfCore and the discovery and
 * simple-message core interfaces. Initialization completion reports two CoreResult values, the
 * second named bgPermissionStatus.
 */
using McfSdkLib.Models.Enums;
using System.Collections.Generic;

namespace McfSdkLib.Core.Events
{
    internal class CoreEvents
    {
        internal delegate void InitCompletedEventHandler(CoreResult result, CoreResult bgPermissionStatus);
        internal delegate void ErrorOccurredEventHandler(CoreResult result);
        internal delegate void WifiInfoUpdatedEventHandler(List<Models.ContinuityWifiInfo> wifiInfos);
        internal delegate void SetResourceInfoStatusEventHandler(CoreResult result);
        internal delegate void AppActionChangedEventHandler(string btMac, Models.ActionInfo actionInfo);
    }
}
