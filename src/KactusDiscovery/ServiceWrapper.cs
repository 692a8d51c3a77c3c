using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    // Abre el canal WCF hacia el servidor de aplicaciones: net.tcp://<host:puerto>/<servicio>
    public class ServiceWrapper<T>
    {
        private T g_channel;

        public ServiceWrapper(string p_servidor, string p_servicio)
        {
            NetTcpBinding v_binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress v_direccion = new EndpointAddress("net.tcp://" + p_servidor + "/" + p_servicio);
            g_channel = new ChannelFactory<T>(v_binding, v_direccion).CreateChannel();
        }

        public T Channel
        {
            get { return g_channel; }
        }
    }
}
