/*
 * Runs KNmSapic against an in-process ServidorKactus on a free loopback port, with user
 * "ana:secreto". xUnit builds a new instance per test, so each test gets its own server and
 * client. The tests check the values the server computes from their inputs. They also check how
 * errors arrive: faults thrown on the server come back as COMException, while ProgramLogin and
 * EjecutarSQL give a result code and error text. Reiniciar restarts the server on the same port
 * and drops every session. The tests that call it show which calls open a new connection and log
 * in again, and which fail.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using KactusAppServer;
using KNmSapicBD;
using Xunit;

namespace KNmSapicBD.Tests
{
    public class KNmSapicTests : IDisposable
    {
        /// <summary>
        /// Not readonly because Reiniciar replaces it. Port 0 lets the system pick a free port,
        /// read back through Puerto.
        /// </summary>
        private ServidorKactus servidor = new ServidorKactus(0, new[] { "ana:secreto" });
        private readonly KNmSapic sapic = new KNmSapic();

        public KNmSapicTests()
        {
            this.sapic.Set_Appserver("127.0.0.1", this.servidor.Puerto.ToString());
        }

        public void Dispose()
        {
            this.servidor.Dispose();
        }

        /// <summary>
        /// The user is always "ana"; only the password varies between calls.
        /// </summary>
        private int Login(string pClave, out object pDataOUT, out string pStError)
        {
            return this.sapic.ProgramLogin(new object[] { "ana", pClave }, out pDataOUT, out pStError);
        }

        /// <summary>
        /// 0 is also the result when no server is reached (see
        /// ProgramLogin_SinServidorDevuelveCeroYElError). So only a later call that needs a session
        /// shows that the login took.
        /// </summary>
        private void Login()
        {
            object datosout;
            string txtError;
            Assert.Equal(0, this.Login("secreto", out datosout, out txtError));
        }

        // Stops the stand-in and starts it again on the same port: every session is gone.
        private void Reiniciar(params string[] pUsuarios)
        {
            this.servidor.Dispose();
            // Puerto is a plain field, so it still holds the old port after Dispose, and the
            // client's Set_Appserver target stays valid. With no arguments the same user is
            // registered again. A different list makes the client's automatic login fail.
            // Providers stored through AS_ApplyUpdates survive because g_proveedores is static.
            this.servidor = new ServidorKactus(this.servidor.Puerto, pUsuarios.Length == 0 ? new[] { "ana:secreto" } : pUsuarios);
        }

        // Goes through a relay that keeps what the client sends: the password must not travel in clear.
        [Fact]
        public void ProgramLogin_UsuarioValidoEntraYClaveErradaNo()
        {
            // Port 0 again. The client is pointed at the relay instead of the server.
            var relevo = new TcpListener(IPAddress.Loopback, 0);
            relevo.Start();
            this.sapic.Set_Appserver("127.0.0.1", ((IPEndPoint)relevo.LocalEndpoint).Port.ToString());
            var enviado = new MemoryStream();
            // The relay accepts a single connection, so both logins below must share it.
            // Server-to-client bytes are copied by an unawaited CopyToAsync. Client-to-server
            // bytes are both forwarded and kept in enviado.
            Task.Run(() =>
            {
                using (var cliente = relevo.AcceptTcpClient())
                using (var servidor = new TcpClient("127.0.0.1", this.servidor.Puerto))
                {
                    servidor.GetStream().CopyToAsync(cliente.GetStream());
                    var bloque = new byte[4096];
                    int leidos;
                    while ((leidos = cliente.GetStream().Read(bloque)) > 0)
                    {
                        enviado.Write(bloque, 0, leidos);
                        servidor.GetStream().Write(bloque, 0, leidos);
                    }
                }
            });
            object datosout;
            string txtError;
            // A wrong password makes the server return 1, an empty array and the rejection text.
            Assert.Equal(1, this.Login("mala", out datosout, out txtError));
            Assert.Empty((object[])datosout);
            Assert.Equal("Usuario o clave no validos", txtError);
            Assert.Equal(0, this.Login("secreto", out datosout, out txtError));
            Assert.Equal(new object[] { "ana" }, (object[])datosout);
            Assert.Equal("", txtError);
            relevo.Stop();
            // The binary message encoding writes strings as UTF-8, so "secreto" would show up here
            // if it crossed the wire before the TLS upgrade.
            Assert.DoesNotContain("secreto", Encoding.UTF8.GetString(enviado.ToArray()));
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHoraDelServidor()
        {
            this.Login();
            // antes is taken after the login. The server shares this process's clock, so its
            // answer must fall between antes and the second DateTime.Now.
            var antes = DateTime.Now;
            var fecha = this.sapic.BuscarFechaServidor();
            Assert.InRange(fecha, antes, DateTime.Now);
        }

        [Fact]
        public void Generic_DevuelveUsuarioEmpresaYDatosTrasAsignaEmpresa()
        {
            this.Login();
            // The server keeps "EMP01" as the session's company in sesion[1].
            this.sapic.AsignaEmpresa(new object[] { "EMP01" });
            object datosout;
            // The server returns the input length, 2, and datosout is [user, company] followed by
            // the input: ["ana", "EMP01", "a", 7].
            Assert.Equal(2, this.sapic.Generic(new object[] { "a", 7 }, out datosout));
            Assert.Equal(new object[] { "ana", "EMP01", "a", 7 }, (object[])datosout);
        }

        [Fact]
        public void EjecutarSQL_SentenciaYSentenciaVacia()
        {
            this.Login();
            this.sapic.AsignaEmpresa(new object[] { "EMP01" });
            object datosout;
            string txtError;
            // The server answers 0 with the session's company and the sentence, and 1 with an
            // error text for an empty sentence.
            Assert.Equal(0, this.sapic.EjecutarSQL(new object[] { "select 1" }, out datosout, out txtError));
            Assert.Equal(new object[] { "EMP01", "select 1" }, (object[])datosout);
            Assert.Equal(1, this.sapic.EjecutarSQL(new object[] { "" }, out datosout, out txtError));
            Assert.Equal("Sentencia SQL vacia", txtError);
        }

        [Fact]
        public void GenerarRMT_DevuelveLaCantidadDeDatos()
        {
            this.Login();
            // The server returns the element count of the input, here 3.
            Assert.Equal(3, this.sapic.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void ActualizarSalidas_ProgramaPasaYVacioLanzaCOMException()
        {
            this.Login();
            this.sapic.ActualizarSalidas("NM001");
            // An exception thrown on the server becomes a SOAP fault carrying its message. The
            // client raises that message as a COMException.
            var ex = Assert.Throws<COMException>(() => this.sapic.ActualizarSalidas(""));
            Assert.Equal("Programa no indicado", ex.Message);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_UnaRutaPorPrograma()
        {
            this.Login();
            object datosout;
            this.sapic.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "/p", "ADM", "ana", out datosout);
            // Each path is built as third argument \ fourth argument \ program .exe, then a space
            // and the second argument. For example "ADM" + "\" + "ana" + "\" + "NM001" + ".exe
            // /p".
            Assert.Equal(new object[] { "ADM\\ana\\NM001.exe /p", "ADM\\ana\\NM002.exe /p" }, (object[])datosout);
        }

        [Fact]
        public void AS_ApplyUpdates_AS_GetRecords_AS_GetProviderNames()
        {
            this.Login();
            int errores;
            object owner = "x";
            // The server stores the delta under the provider name and sets ErrorCount to 0. Its
            // null result reaches the caller as DBNull.Value.
            Assert.Equal(DBNull.Value, this.sapic.AS_ApplyUpdates("dspEmpleados", new object[] { "delta", 1 }, -1, out errores, ref owner));
            Assert.Equal(0, errores);
            int recsOut;
            object parametros = new object[] { "p1" };
            // GetRecords returns the stored delta. The server writes [CommandText, Params] into
            // OwnerData: ["select *", ["p1"]].
            var datos = this.sapic.AS_GetRecords("dspEmpleados", -1, out recsOut, 0, "select *", ref parametros, ref owner);
            Assert.Equal(new object[] { "delta", 1 }, (object[])datos);
            Assert.Equal(new object[] { "select *", new object[] { "p1" } }, (object[])owner);
            // Contains rather than Equal: the provider table is static, so providers from other
            // tests in the same process may appear too.
            Assert.Contains("dspEmpleados", ((string)this.sapic.AS_GetProviderNames()).Split(','));
            var ex = Assert.Throws<COMException>(() => this.sapic.AS_GetRecords("dspNinguno", -1, out recsOut, 0, "", ref parametros, ref owner));
            Assert.Equal("Proveedor desconocido: dspNinguno", ex.Message);
        }

        [Fact]
        public void AS_OtrasLlamadas_DevuelvenLaRespuestaDelServidor()
        {
            this.Login();
            object owner = "o";
            // The server echoes [ProviderName, OwnerData] back.
            Assert.Equal(new object[] { "dspA", "o" }, (object[])this.sapic.AS_GetParams("dspA", ref owner));
            // RowRequest returns the row and puts RequestType, 4, into OwnerData.
            Assert.Equal("fila", this.sapic.AS_RowRequest("dspA", "fila", 4, ref owner));
            Assert.Equal(4, owner);
            Assert.Equal(new object[] { "d" }, (object[])this.sapic.AS_DataRequest("dspA", new object[] { "d" }));
            object parametros = "";
            // AS_Execute stores CommandText under the provider and copies it into OwnerData.
            this.sapic.AS_Execute("dspA", "delete", ref parametros, ref owner);
            Assert.Equal("delete", owner);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            this.Login();
            this.sapic.Dispose();
            // After Dispose, any call, even one needing no parameters, fails with a COMException.
            Assert.Throws<COMException>(() => this.sapic.BuscarFechaServidor());
        }

        [Fact]
        public void ConexionPerdida_LlamadasQueConectanDeNuevoYEntran()
        {
            this.Login();
            int numero;
            object owner = "";
            object parametros = "";
            object datosout;
            string txtError;
            // "datos" stored here is read back after the restart only because the provider table
            // is static.
            this.sapic.AS_ApplyUpdates("dspReconecta", "datos", -1, out numero, ref owner);
            // After each restart the old session is gone. The server would throw "Sesion no
            // iniciada" unless the client logged in again on the new connection, so every success
            // below shows a new connection and login.
            this.Reiniciar();
            Assert.Equal("datos", this.sapic.AS_GetRecords("dspReconecta", -1, out numero, 0, "", ref parametros, ref owner));
            this.Reiniciar();
            Assert.Equal(DBNull.Value, this.sapic.AS_ApplyUpdates("dspReconecta", "datos", -1, out numero, ref owner));
            this.Reiniciar();
            Assert.Equal(new object[] { "d" }, (object[])this.sapic.AS_DataRequest("dspReconecta", new object[] { "d" }));
            this.Reiniciar();
            Assert.Contains("dspReconecta", (string)this.sapic.AS_GetProviderNames());
            this.Reiniciar();
            Assert.Equal("dspReconecta", ((object[])this.sapic.AS_GetParams("dspReconecta", ref owner))[0]);
            this.Reiniciar();
            Assert.Equal("fila", this.sapic.AS_RowRequest("dspReconecta", "fila", 1, ref owner));
            this.Reiniciar();
            Assert.Equal(0, this.sapic.EjecutarSQL(new object[] { "select 1" }, out datosout, out txtError));
        }

        [Fact]
        public void ConexionPerdida_LlamadasQueNoConectanDeNuevo()
        {
            this.Login();
            this.Reiniciar();
            object datosout;
            var llamadas = new Action[]
            {
                () => this.sapic.Generic(new object[] { "a" }, out datosout),
                () => this.sapic.BuscarFechaServidor(),
                () => this.sapic.ActualizarSalidas("NM001"),
                () => this.sapic.BuscarPathProgramaArreglo(new object[] { "NM001" }, "", "ADM", "ana", out datosout),
                () => this.sapic.GenerarRMT(new object[] { 1 }),
                () => this.sapic.AsignaEmpresa(new object[] { "EMP01" }),
            };
            foreach (var llamada in llamadas)
            {
                // The server never produces this text, so it comes from the client once it sees
                // the lost connection.
                Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(llamada).Message);
            }
            object parametros = "";
            object owner = "";
            // AS_Execute also fails after the restart, but its message is not checked.
            Assert.Throws<COMException>(() => this.sapic.AS_Execute("dspA", "delete", ref parametros, ref owner));
        }

        [Fact]
        public void ConexionPerdida_NuevoLoginRechazadoLanzaCOMException()
        {
            this.Login();
            // Only "otro:clave" exists now, so ana's automatic login is rejected. The login's
            // error text becomes the COMException message.
            this.Reiniciar("otro:clave");
            int recsOut;
            object parametros = "";
            object owner = "";
            var ex = Assert.Throws<COMException>(() => this.sapic.AS_GetRecords("dspA", -1, out recsOut, 0, "", ref parametros, ref owner));
            Assert.Equal("Usuario o clave no validos", ex.Message);
        }

        [Fact]
        public void ProgramLogin_SinServidorDevuelveCeroYElError()
        {
            this.servidor.Dispose();
            object datosout;
            string txtError;
            // With no server, ProgramLogin still returns 0 and reports the failure only in
            // txtError. That is why the example host checks txtError rather than the result.
            Assert.Equal(0, this.Login("secreto", out datosout, out txtError));
            Assert.NotEmpty(txtError);
        }

        [Fact]
        public void ValoresVaciosDeCOM_LleganComoCadenaVacia()
        {
            this.Login();
            int errores;
            object owner = "";
            this.sapic.AS_ApplyUpdates("dspVacio", "datos", -1, out errores, ref owner);
            object parametros = DBNull.Value;
            // A null CommandText and DBNull Params are sent as empty strings. The owner the server
            // builds is ["", [""]], and Params comes back as "".
            this.sapic.AS_GetRecords("dspVacio", -1, out errores, 0, null, ref parametros, ref owner);
            Assert.Equal(new object[] { "", new object[] { "" } }, (object[])owner);
            Assert.Equal("", parametros);
            Assert.Equal(new object[] { "" }, (object[])this.sapic.AS_DataRequest("dspVacio", DBNull.Value));
            object datosout;
            // DBNull arrives as a one-element array holding "", so Generic returns 1. No
            // AsignaEmpresa ran, so datosout is [user, company slot, ""] and index 2 is that empty
            // string.
            Assert.Equal(1, this.sapic.Generic(DBNull.Value, out datosout));
            Assert.Equal("", ((object[])datosout)[2]);
        }
    }
}
