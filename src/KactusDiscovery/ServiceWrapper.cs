using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    // Abre el canal WCF hacia el servidor de aplicaciones: net.tcp://<host:puerto>/<servicio>,
    // cifrado con TLS; el certificado del servidor debe ser de confianza y a nombre del host
    public class ServiceWrapper<T>
    {
        private T g_channel;

        public ServiceWrapper(string p_servidor, string p_servicio)
        {
            NetTcpBinding v_binding = new NetTcpBinding(SecurityMode.Transport);
            // The client presents no credential of its own; TLS only authenticates the server by
            // its certificate.
            v_binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            // Lifts the default 65536-byte limit so large results, such as the tests'
            // 100000-character value, are not rejected.
            v_binding.MaxReceivedMessageSize = int.MaxValue;
            EndpointAddress v_direccion = new EndpointAddress("net.tcp://" + p_servidor + "/" + p_servicio);
            g_channel = new ChannelFactory<T>(v_binding, v_direccion).CreateChannel();
        }

        public T Channel
        {
            get { return g_channel; }
        }
    }
}
