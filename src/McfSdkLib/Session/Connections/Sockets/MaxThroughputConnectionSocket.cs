/*
 * Bulk-transfer TCP connection: it reports TrafficType.MaxThroughput and sends on the
 * max-throughput task factory. A new TcpClient only gets the throughput type-of-service and the
 * fixed buffer size, while keep-alive and no-delay keep the client's settings.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using McfSdkLib.Session.IO;
using McfSdkLib.Threading;

namespace McfSdkLib.Session.Connections.Sockets
{
    internal class MaxThroughputConnectionSocket : ConnectionSocket
    {
        internal MaxThroughputConnectionSocket(SessionContext sessionContext) : base(sessionContext) { }

        internal override TrafficType GetTrafficType()
        {
            return TrafficType.MaxThroughput;
        }

        protected override TaskFactory GetTaskFactory()
        {
            return LimitedConcurrencyLevelTaskFactoryHelper.MaxThroughputTaskFactory;
        }

        internal override void SetSocketProperties(TcpClient tcpClient)
        {
            Socket = tcpClient;

            SetMaxThroughput();
            SetWindowSize();
        }
    }
}
