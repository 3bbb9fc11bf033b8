/*
 * Low-delay TCP connection: it reports TrafficType.LowDelay and sends on the low-delay task
 * factory. On each new TcpClient it applies keep-alive and disables Nagle batching, then sets the
 * throughput type-of-service and the fixed buffer size.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using McfSdkLib.Session.IO;
using McfSdkLib.Threading;

namespace McfSdkLib.Session.Connections.Sockets
{
    internal class LowDelayConnectionSocket : ConnectionSocket
    {
        internal LowDelayConnectionSocket(SessionContext sessionContext) : base(sessionContext) { }

        internal override TrafficType GetTrafficType()
        {
            return TrafficType.LowDelay;
        }

        protected override TaskFactory GetTaskFactory()
        {
            return LimitedConcurrencyLevelTaskFactoryHelper.LowDelayTaskFactory;
        }

        internal override void SetSocketProperties(TcpClient tcpClient)
        {
            // Socket is assigned first because each of the setters below reads it.
            Socket = tcpClient;

            SetKeepAlive();
            SetNoDelay();
            SetMaxThroughput();
            SetWindowSize();
        }
    }
}
