/*
 * Outcome of a connect call: an integer error and the resulting connection.
 */
namespace McfSdkLib.Interface
{
    public interface IConnectionResult
    {
        int Error { get; }
        IConnection Connection { get; }
    }
}
