/*
 * Peer device categories, numbered implicitly from Unknown (0) in groups.
 */
namespace McfSdkLib.Models.Enums
{
    public enum DeviceType
    {
        /// <summary>
        /// Inserting a member shifts every later value; for example, Pc is 5 and Range is 18.
        /// </summary>
        Unknown = 0,
        // Mobile
        Phone,
        Tablet,
        Watch,
        // Computing
        Tv,
        Pc,
        Projector,
        Monitor,
        Vst,
        // Household
        Refrigerator,
        RefrigeratorFamilyHub,
        FloorAc,
        RoomAc,
        SystemAc,
        RobotVacuum,
        Oven,
        Cooktop,
        Washer,
        Range
    }
}
