/*
 * A peer list entry that carries a settable Bluetooth MAC address.
 */
namespace McfSdkLib.Session.Packet.PeerList
{
    internal interface IPeer
    {
        string BluetoothMacAddress { get; set; }
    }
}
