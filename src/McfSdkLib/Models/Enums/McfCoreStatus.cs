/*
 * Three states of the MCF Core: not installed, down, running.
 */
namespace McfSdkLib.Models.Enums
{
    public enum McfCoreStatus
    {
        NotInstalled,
        Down,
        Running
    }
}
