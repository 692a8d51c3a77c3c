// Stand-in for the KAcNoved application server (Kactus's back end), which can't be had here.
// Listens on 127.0.0.1 and speaks to a NetTcpBinding(SecurityMode.Transport) client: .NET Message
// Framing over a TcpListener, TLS with a self-signed certificate for 127.0.0.1 that the current
// user keeps and trusts, binary session encoding, one ServicioKAcNoved per session.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KAcNovedBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KAcNovedServer
{
    public class Servidor
    {
        public const string NS = "http://kactus";
        private const int TamanoMaximo = int.MaxValue;

        private static BufferManager g_buffers = BufferManager.CreateBufferManager(0, TamanoMaximo);
        private static X509Certificate2 g_certificado = CrearCertificado();
        private TcpListener g_escucha;
        private SqliteConnection g_baseDatos; // mantiene viva la base en memoria mientras corre el servidor
        private string g_cadena;
        private int g_inactividad;

        public int Puerto
        {
            get { return ((IPEndPoint)g_escucha.LocalEndpoint).Port; }
        }

        public static void Main(string[] p_args)
        {
            Servidor v_servidor = Iniciar(int.Parse(p_args[0]), p_args.Length > 1 ? int.Parse(p_args[1]) : 600);
            Console.WriteLine("Servidor KAcNoved escuchando en 127.0.0.1:" + v_servidor.Puerto);
            Thread.Sleep(Timeout.Infinite);
        }

        // Puerto 0: el sistema asigna uno libre (ver Puerto)
        public static Servidor Iniciar(int p_puerto, int p_segundosInactividad)
        {
            Servidor v_servidor = new Servidor();
            v_servidor.g_inactividad = p_segundosInactividad;
            v_servidor.g_cadena = "Data Source=KAcNoved" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared";
            v_servidor.g_baseDatos = new SqliteConnection(v_servidor.g_cadena);
            v_servidor.g_baseDatos.Open();
            using (SqliteCommand v_comando = v_servidor.g_baseDatos.CreateCommand())
            {
                v_comando.CommandText = "CREATE TABLE registro(usuario, operacion, dato); CREATE TABLE programas(codigo, ruta);";
                v_comando.ExecuteNonQuery();
            }
            v_servidor.g_escucha = new TcpListener(IPAddress.Loopback, p_puerto);
            v_servidor.g_escucha.Start();
            new Thread(v_servidor.Escuchar) { IsBackground = true }.Start();
            return v_servidor;
        }

        // El mismo en cada arranque: el primero lo guarda en los certificados del usuario actual y lo hace raíz de confianza
        private static X509Certificate2 CrearCertificado()
        {
            using (X509Store v_propios = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
            {
                X509Certificate2Collection v_hallados = v_propios.Certificates.Find(X509FindType.FindBySubjectName, "KAcNoved sustituto", false);
                if (v_hallados.Count > 0)
                    return v_hallados[0];
                using (RSA v_clave = RSA.Create(2048))
                {
                    CertificateRequest v_pedido = new CertificateRequest("CN=127.0.0.1, O=KAcNoved sustituto", v_clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    X509Certificate2 v_certificado = v_pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
                    v_propios.Add(v_certificado);
                    using (X509Store v_raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
                        v_raiz.Add(X509CertificateLoader.LoadCertificate(v_certificado.RawData));
                    return v_certificado;
                }
            }
        }

        private void Escuchar()
        {
            while (true)
            {
                TcpClient v_cliente = g_escucha.AcceptTcpClient();
                new Thread(() => Atender(v_cliente)) { IsBackground = true }.Start();
            }
        }

        // Una conexión puede llevar varias sesiones seguidas: cada preámbulo abre una nueva
        private void Atender(TcpClient p_cliente)
        {
            Stream v_flujo = p_cliente.GetStream();
            v_flujo.ReadTimeout = g_inactividad * 1000;
            MessageEncoder v_codificador = null;
            ServicioKAcNoved v_servicio = null;
            try
            {
                while (true)
                {
                    switch (v_flujo.ReadByte())
                    {
                        case 0x00: // versión
                            Leer(v_flujo, 2);
                            break;
                        // This stub reads the mode and known-encoding bytes, ignores them and
                        // always decodes the session as binary; a WCF net.tcp listener checks both
                        // and answers an unsupported one with a fault record.
                        case 0x01: // modo
                        case 0x03: // codificación conocida
                            Leer(v_flujo, 1);
                            break;
                        // This stub skips the via address, so any service name in the client
                        // address reaches this one service; a WCF listener instead answers a via
                        // with no matching endpoint with a fault record.
                        case 0x02: // via
                            Leer(v_flujo, LeerTamano(v_flujo));
                            break;
                        case 0x09: // pedido de mejora: application/ssl-tls
                            Leer(v_flujo, LeerTamano(v_flujo));
                            v_flujo.WriteByte(0x0A);
                            SslStream v_tls = new SslStream(v_flujo);
                            v_tls.AuthenticateAsServer(g_certificado);
                            v_flujo = v_tls;
                            break;
                        case 0x0C: // fin del preámbulo: solo se atiende sobre TLS
                            if (!(v_flujo is SslStream))
                                return;
                            v_codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                            v_servicio = new ServicioKAcNoved(g_cadena);
                            v_flujo.WriteByte(0x0B);
                            break;
                        case 0x06: // mensaje
                            Message v_pedido = v_codificador.ReadMessage(new ArraySegment<byte>(Leer(v_flujo, LeerTamano(v_flujo))), g_buffers);
                            ArraySegment<byte> v_salida = v_codificador.WriteMessage(Despachar(v_servicio, v_pedido, v_codificador.MessageVersion), TamanoMaximo, g_buffers);
                            v_flujo.WriteByte(0x06);
                            EscribirTamano(v_flujo, v_salida.Count);
                            v_flujo.Write(v_salida.Array, v_salida.Offset, v_salida.Count);
                            break;
                        case 0x07: // fin de la sesión
                            v_servicio.Dispose();
                            v_servicio = null;
                            v_flujo.WriteByte(0x07);
                            break;
                        default: // conexión cerrada o registro desconocido
                            return;
                    }
                }
            }
            catch (IOException)
            {
                // sesión inactiva: se cierra la conexión, como el servidor real
            }
            catch (AuthenticationException)
            {
                // el cliente no aceptó el certificado
            }
            finally
            {
                if (v_servicio != null)
                    v_servicio.Dispose();
                p_cliente.Close();
            }
        }

        private static Message Despachar(ServicioKAcNoved p_servicio, Message p_pedido, MessageVersion p_version)
        {
            Message v_respuesta;
            try
            {
                MethodInfo v_metodo = typeof(IKAcNovedWCF).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == p_pedido.Headers.Action);
                ParameterInfo[] v_parametros = v_metodo.GetParameters();
                object[] v_argumentos = new object[v_parametros.Length];
                XmlDictionaryReader v_lector = p_pedido.GetReaderAtBodyContents();
                v_lector.ReadStartElement(v_metodo.Name, NS);
                foreach (ParameterInfo v_parametro in v_parametros)
                {
                    if (!v_parametro.IsOut)
                        v_argumentos[v_parametro.Position] = Serializador(Tipo(v_parametro), v_parametro.Name).ReadObject(v_lector);
                }
                if (v_metodo.Name != "ProgramLogin" && p_servicio.Usuario == null)
                    throw new FaultException("Sesión no iniciada");
                object v_resultado = v_metodo.Invoke(p_servicio, v_argumentos);
                string v_accion = v_metodo.GetCustomAttribute<OperationContractAttribute>().ReplyAction;
                v_respuesta = Message.CreateMessage(p_version, v_accion, new CuerpoRespuesta(v_metodo, v_resultado, v_argumentos));
            }
            catch (Exception ex)
            {
                Exception v_error = ex is TargetInvocationException ? ex.InnerException : ex;
                v_respuesta = Message.CreateMessage(p_version, new FaultCode("Sender"), v_error.Message, NS + "/fault");
            }
            v_respuesta.Headers.RelatesTo = p_pedido.Headers.MessageId;
            return v_respuesta;
        }

        private static Type Tipo(ParameterInfo p_parametro)
        {
            return p_parametro.ParameterType.IsByRef ? p_parametro.ParameterType.GetElementType() : p_parametro.ParameterType;
        }

        private static DataContractSerializer Serializador(Type p_tipo, string p_nombre)
        {
            return new DataContractSerializer(p_tipo, p_nombre, NS, new Type[] { typeof(object[]) });
        }

        // Tamaño: 7 bits por byte, grupo bajo primero, bit alto si siguen más bytes
        private static int LeerTamano(Stream p_flujo)
        {
            int v_tamano = 0;
            for (int v_desplazamiento = 0; ; v_desplazamiento += 7)
            {
                int v_byte = p_flujo.ReadByte();
                if (v_byte < 0)
                    throw new IOException("Conexión cerrada");
                v_tamano |= (v_byte & 0x7F) << v_desplazamiento;
                if ((v_byte & 0x80) == 0)
                    return v_tamano;
            }
        }

        private static void EscribirTamano(Stream p_flujo, int p_tamano)
        {
            while (p_tamano >= 0x80)
            {
                p_flujo.WriteByte((byte)(p_tamano | 0x80));
                p_tamano >>= 7;
            }
            p_flujo.WriteByte((byte)p_tamano);
        }

        private static byte[] Leer(Stream p_flujo, int p_cantidad)
        {
            byte[] v_datos = new byte[p_cantidad];
            p_flujo.ReadExactly(v_datos);
            return v_datos;
        }

        // Cuerpo <Metodo>Response: <Metodo>Result y luego los parámetros out y ref
        private class CuerpoRespuesta : BodyWriter
        {
            private MethodInfo g_metodo;
            private object g_resultado;
            private object[] g_argumentos;

            public CuerpoRespuesta(MethodInfo p_metodo, object p_resultado, object[] p_argumentos) : base(true)
            {
                g_metodo = p_metodo;
                g_resultado = p_resultado;
                g_argumentos = p_argumentos;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter p_escritor)
            {
                p_escritor.WriteStartElement(g_metodo.Name + "Response", NS);
                if (g_metodo.ReturnType != typeof(void))
                    Serializador(g_metodo.ReturnType, g_metodo.Name + "Result").WriteObject(p_escritor, g_resultado);
                foreach (ParameterInfo v_parametro in g_metodo.GetParameters())
                {
                    if (v_parametro.ParameterType.IsByRef)
                        Serializador(Tipo(v_parametro), v_parametro.Name).WriteObject(p_escritor, g_argumentos[v_parametro.Position]);
                }
                p_escritor.WriteEndElement();
            }
        }
    }
}
