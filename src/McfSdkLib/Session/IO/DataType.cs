/*
 * Data type codes; Message, the only one, is 22.
 */
namespace McfSdkLib.Session.IO
{
    internal enum DataType
    {
        Message = 22
    }
}
