// Stand-in for the Kactus application server: answers IKNmSapicWCF over net.tcp (.NET Message Framing, TLS upgrade, binary session encoding) on 127.0.0.1, computing each answer from the call's input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
using KNmSapicBD.ServiceReference;

namespace KactusAppServer
{
    public class ServidorKactus : IDisposable
    {
        private const string Ns = "http://kactus";
        private static readonly ConcurrentDictionary<string, object> g_proveedores = new ConcurrentDictionary<string, object>();
        private static readonly X509Certificate2 g_certificado = ServidorKactus.Certificado();
        private readonly Dictionary<string, string> usuarios = new Dictionary<string, string>();
        private readonly ConcurrentDictionary<TcpClient, bool> conexiones = new ConcurrentDictionary<TcpClient, bool>();
        private readonly BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly TcpListener listener;
        public int Puerto;

        public static void Main(string[] args)
        {
            var servidor = new ServidorKactus(int.Parse(args[0]), args.Skip(1).ToArray());
            Console.WriteLine("Servidor Kactus escuchando en net.tcp://127.0.0.1:" + servidor.Puerto + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        // pUsuarios: "usuario:clave"; pPuerto 0 takes a free port.
        public ServidorKactus(int pPuerto, string[] pUsuarios)
        {
            foreach (var usuario in pUsuarios)
            {
                var partes = usuario.Split(':', 2);
                this.usuarios[partes[0]] = partes[1];
            }
            this.listener = new TcpListener(IPAddress.Loopback, pPuerto);
            this.listener.Start();
            this.Puerto = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            new Thread(this.Aceptar) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Stop();
            foreach (var cliente in this.conexiones.Keys)
            {
                cliente.Close();
            }
        }

        private void Aceptar()
        {
            try
            {
                while (true)
                {
                    var cliente = this.listener.AcceptTcpClient();
                    this.conexiones[cliente] = true;
                    new Thread(() => this.Atender(cliente)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // One connection is one session: sesion[0] the logged-in user, sesion[1] the company.
        private void Atender(TcpClient cliente)
        {
            var sesion = new object[2];
            var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            try
            {
                Stream stream = cliente.GetStream();
                while (true)
                {
                    int registro = stream.ReadByte();
                    // This stub reads the version, mode, via and encoding records and discards
                    // them unchecked, whereas a WCF net.tcp listener checks them and answers a
                    // mismatch with a fault record.
                    if (registro == 0x00)
                    {
                        stream.ReadExactly(new byte[2]);
                    }
                    else if (registro == 0x01 || registro == 0x03)
                    {
                        stream.ReadByte();
                    }
                    else if (registro == 0x02)
                    {
                        stream.ReadExactly(new byte[this.LeerTamano(stream)]);
                    }
                    else if (registro == 0x09)
                    {
                        stream.ReadExactly(new byte[this.LeerTamano(stream)]);
                        stream.WriteByte(0x0A);
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(g_certificado);
                        stream = ssl;
                    }
                    else if (registro == 0x0C)
                    {
                        stream.WriteByte(0x0B);
                    }
                    else if (registro == 0x06)
                    {
                        var datos = new byte[this.LeerTamano(stream)];
                        stream.ReadExactly(datos);
                        var respuesta = this.Responder(encoder.ReadMessage(new ArraySegment<byte>(datos), this.buffers), sesion);
                        var salida = encoder.WriteMessage(respuesta, int.MaxValue, this.buffers);
                        var tamano = new List<byte> { 0x06 };
                        for (uint valor = (uint)salida.Count; ; valor >>= 7)
                        {
                            tamano.Add((byte)(valor < 0x80 ? valor : (valor & 0x7F) | 0x80));
                            if (valor < 0x80)
                            {
                                break;
                            }
                        }
                        stream.Write(tamano.ToArray());
                        stream.Write(salida);
                    }
                    else
                    {
                        if (registro == 0x07)
                        {
                            stream.WriteByte(0x07);
                        }
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (AuthenticationException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                this.conexiones.TryRemove(cliente, out _);
                cliente.Close();
            }
        }

        // The certificate for localhost and 127.0.0.1, made once and kept in the current user's My store, and trusted in its Root store so that the client on this machine accepts it.
        private static X509Certificate2 Certificado()
        {
            using (var almacen = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                almacen.Open(OpenFlags.ReadWrite);
                foreach (var existente in almacen.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=KactusAppServer", true))
                {
                    if (existente.HasPrivateKey)
                    {
                        return existente;
                    }
                }
                var nombres = new SubjectAlternativeNameBuilder();
                nombres.AddDnsName("localhost");
                nombres.AddDnsName("127.0.0.1");
                nombres.AddIpAddress(IPAddress.Loopback);
                var solicitud = new CertificateRequest("CN=KactusAppServer", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                solicitud.CertificateExtensions.Add(nombres.Build());
                var certificado = solicitud.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                almacen.Add(certificado);
                using (var raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    raiz.Open(OpenFlags.ReadWrite);
                    raiz.Add(X509CertificateLoader.LoadCertificate(certificado.RawData));
                }
                return certificado;
            }
        }

        private int LeerTamano(Stream stream)
        {
            int tamano = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int valor = stream.ReadByte();
                if (valor < 0)
                {
                    throw new IOException();
                }
                tamano |= (valor & 0x7F) << desplazamiento;
                if (valor < 0x80)
                {
                    return tamano;
                }
            }
        }

        private DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        private Message Responder(Message pMensaje, object[] sesion)
        {
            var metodo = typeof(IKNmSapicWCF).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == pMensaje.Headers.Action);
            var operacion = metodo.GetCustomAttribute<OperationContractAttribute>();
            var parametros = metodo.GetParameters();
            var valores = new object[parametros.Length];
            var lector = pMensaje.GetReaderAtBodyContents();
            lector.ReadStartElement(metodo.Name, Ns);
            for (int i = 0; i < parametros.Length; i++)
            {
                if (!parametros[i].IsOut)
                {
                    valores[i] = this.Serializador(parametros[i].ParameterType, parametros[i].Name).ReadObject(lector);
                }
            }
            Message respuesta;
            try
            {
                var resultado = this.Ejecutar(metodo.Name, valores, sesion);
                var cuerpo = new MemoryStream();
                using (var escritor = XmlDictionaryWriter.CreateTextWriter(cuerpo))
                {
                    escritor.WriteStartElement(metodo.Name + "Response", Ns);
                    if (metodo.ReturnType != typeof(void))
                    {
                        this.Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                    }
                    for (int i = 0; i < parametros.Length; i++)
                    {
                        if (parametros[i].ParameterType.IsByRef)
                        {
                            this.Serializador(parametros[i].ParameterType, parametros[i].Name).WriteObject(escritor, valores[i]);
                        }
                    }
                    escritor.WriteEndElement();
                }
                respuesta = Message.CreateMessage(pMensaje.Version, operacion.ReplyAction, XmlDictionaryReader.CreateTextReader(cuerpo.ToArray(), XmlDictionaryReaderQuotas.Max));
            }
            catch (Exception ex)
            {
                respuesta = Message.CreateMessage(pMensaje.Version, new FaultCode("Sender"), ex.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = pMensaje.Headers.MessageId;
            return respuesta;
        }

        // v holds the operation's parameters in order; in and ref ones come filled, out and ref ones are set here.
        private object Ejecutar(string pMetodo, object[] v, object[] sesion)
        {
            if (pMetodo == "ProgramLogin")
            {
                var datosin = (object[])v[0];
                string clave;
                if (this.usuarios.TryGetValue((string)datosin[0], out clave) && clave == (string)datosin[1])
                {
                    sesion[0] = datosin[0];
                    v[1] = new object[] { sesion[0] };
                    v[2] = "";
                    return 0;
                }
                v[1] = new object[0];
                v[2] = "Usuario o clave no validos";
                return 1;
            }
            if (sesion[0] == null)
            {
                throw new Exception("Sesion no iniciada");
            }
            switch (pMetodo)
            {
                case "AsignaEmpresa":
                    sesion[1] = ((object[])v[0])[0];
                    return null;
                case "BuscarFechaServidor":
                    return DateTime.Now;
                case "Generic":
                    v[1] = sesion.Concat((object[])v[0]).ToArray();
                    return ((object[])v[0]).Length;
                case "EjecutarSQL":
                    var sql = (string)((object[])v[0])[0];
                    if (string.IsNullOrEmpty(sql))
                    {
                        v[1] = new object[0];
                        v[2] = "Sentencia SQL vacia";
                        return 1;
                    }
                    v[1] = new object[] { sesion[1], sql };
                    v[2] = "";
                    return 0;
                case "GenerarRMT":
                    return ((object[])v[0]).Length;
                case "ActualizarSalidas":
                    if (string.IsNullOrEmpty((string)v[0]))
                    {
                        throw new Exception("Programa no indicado");
                    }
                    return null;
                case "BuscarPathProgramaArreglo":
                    v[4] = ((object[])v[0]).Select(p => (object)(v[2] + "\\" + v[3] + "\\" + p + ".exe " + v[1])).ToArray();
                    return null;
                case "AS_ApplyUpdates":
                    g_proveedores[(string)v[0]] = v[1];
                    v[3] = 0;
                    return null;
                case "AS_GetRecords":
                    object datos;
                    if (!g_proveedores.TryGetValue((string)v[0], out datos))
                    {
                        throw new Exception("Proveedor desconocido: " + v[0]);
                    }
                    v[2] = 1;
                    v[6] = new object[] { v[4], v[5] };
                    return datos;
                case "AS_GetProviderNames":
                    return string.Join(",", g_proveedores.Keys);
                case "AS_GetParams":
                    return new object[] { v[0], v[1] };
                case "AS_RowRequest":
                    v[3] = v[2];
                    return v[1];
                case "AS_DataRequest":
                    return v[1];
                default: // AS_Execute
                    g_proveedores[(string)v[0]] = v[1];
                    v[3] = v[1];
                    return null;
            }
        }
    }
}
