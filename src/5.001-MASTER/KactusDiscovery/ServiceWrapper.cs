using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string pServidor, string pPuerto)
        {
            var binding = new NetTcpBinding(SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            var address = new EndpointAddress("net.tcp://" + pServidor + ":" + pPuerto + "/" + typeof(T).Name);
            this.Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
