/*
 * Pairs a target application id with an opaque byte payload for one action.
 */
using McfSdkLib.Models.Enums;

namespace McfSdkLib.Models
{
    public class ActionInfo
    {
        public AppId TargetAppId { get; set; }
        public byte[] ActionData { get; set; }
    }
}
