using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the net.tcp session to the application server at the given host and port. There is no
    /// Windows security under Mono, so the binding runs without it.
    /// </summary>
    public class ServiceWrapper<T>
    {
        ChannelFactory<T> factory;

        public ServiceWrapper(string host, string puerto)
        {
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + host + ":" + puerto + "/"));
        }

        /// <summary>
        /// A new proxy on every read. It implements IClientChannel, which KSoPlani.Dispose uses to
        /// close it.
        /// </summary>
        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }
}
