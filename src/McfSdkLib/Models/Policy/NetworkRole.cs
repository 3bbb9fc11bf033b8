/*
 * Network role, with NotSelected as the zero default value.
 */
namespace McfSdkLib.Models.Policy
{
    public enum NetworkRole
    {
        NotSelected,
        GroupOwner,
        GroupClient
    }
}
