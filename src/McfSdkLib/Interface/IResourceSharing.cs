/*
 * Reads capability and version data of a peer Device and publishes this app's data. Each query
 * returns an ErrorCode paired with the requested value.
 */
using System;
using System.Text.Json.Nodes;
using McfSdkLib.Models;
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Interface
{
    public interface IResourceSharing
    {
        event EventHandler<CoreResultEventArgs> SetResourceInfoStatus;

        (ErrorCode, long) GetAppVersion(Device device);
        (ErrorCode, Version) GetOneUIVersion(Device device);
        (ErrorCode, long) GetCoreVersion(Device device);
        (ErrorCode, bool) IsExtendedBleSupported(Device device);
        (ErrorCode, bool) IsInstantMessageSupported(Device device);
        (ErrorCode, bool) IsCdcpSupported(Device device);
        (ErrorCode, JsonObject) GetAppData(Device device);
        /// <summary>
        /// Publishes a JsonObject together with a caller-supplied sequence number.
        /// </summary>
        ErrorCode SetAppData(JsonObject appData, int appDataSequence);
    }
}
