/*
 * Event arguments that carry a single core result value to handlers.
 */
using McfSdkLib.Models.Enums;
using System;

namespace McfSdkLib.Models
{
    public class CoreResultEventArgs : EventArgs
    {
        public CoreResult CoreResult { get; set; }
    }
}
