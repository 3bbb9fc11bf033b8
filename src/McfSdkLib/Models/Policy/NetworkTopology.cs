/*
 * Topology choice, with NotSelected as zero, the default value.
 */
namespace McfSdkLib.Models.Policy
{
    public enum NetworkTopology
    {
        NotSelected = 0,
        OneOne = 21,
        Star = 22
    }
}
