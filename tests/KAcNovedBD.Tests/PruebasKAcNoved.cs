/*
 * Drives KAcNoved end to end against a server started in this same process by Servidor.Iniciar on
 * a free loopback port, each with its own in-memory SQLite database. Abrir only builds the client;
 * Conectar also logs in as "ana", which the server requires before any other operation; Filas runs
 * a statement through EjecutarSQL and asserts code 0. Esperar shortens the client's per-call wait,
 * and TablaLenta pairs it with a slow trigger to check that a client timeout comes out as
 * COMException while the server still applies the write. Replies are arrays of rows, each row an
 * object[].
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KAcNovedBD;
using KAcNovedServer;
using Xunit;

namespace KAcNovedBD.Tests
{
    // Cada prueba usa KAcNoved como el cliente Delphi, contra el servidor sustituto en un puerto libre
    public class PruebasKAcNoved
    {
        /// <summary>
        /// Each call starts a separate server whose database name carries a fresh GUID, so no test
        /// sees another's tables or rows; no user is logged in on the returned client.
        /// </summary>
        private static KAcNoved Abrir(int p_segundosInactividad)
        {
            Servidor v_servidor = Servidor.Iniciar(0, p_segundosInactividad);
            KAcNoved v_kacnoved = new KAcNoved();
            v_kacnoved.Set_Appserver("127.0.0.1:" + v_servidor.Puerto, "KAcNoved");
            return v_kacnoved;
        }

        private static KAcNoved Conectar(int p_segundosInactividad = 600)
        {
            KAcNoved v_kacnoved = Abrir(p_segundosInactividad);
            object v_datos;
            string v_error;
            Assert.Equal(0, v_kacnoved.ProgramLogin(new object[] { "ana" }, out v_datos, out v_error));
            return v_kacnoved;
        }

        private static object[] Filas(KAcNoved p_kacnoved, params object[] p_pedido)
        {
            object v_datos;
            string v_error;
            Assert.Equal(0, p_kacnoved.EjecutarSQL(p_pedido, out v_datos, out v_error));
            return (object[])v_datos;
        }

        // El cliente espera cada respuesta solo p_espera
        private static void Esperar(KAcNoved p_kacnoved, TimeSpan p_espera)
        {
            // The client's private channel field is read by name, so a rename of that field in
            // KAcNoved makes this throw; OperationTimeout bounds how long each later call waits
            // for its reply.
            object v_canal = typeof(KAcNoved).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p_kacnoved);
            ((IContextChannel)v_canal).OperationTimeout = p_espera;
        }

        // Una tabla cuyo INSERT tarda unos segundos en el servidor, y un cliente que espera solo medio segundo
        private static void TablaLenta(KAcNoved p_kacnoved)
        {
            Filas(p_kacnoved, "CREATE TABLE lenta(a)");
            // The trigger runs a recursive query counting to 10,000,000 on every insert into
            // lenta; the row itself is still stored.
            Filas(p_kacnoved, "CREATE TRIGGER lenta_t AFTER INSERT ON lenta BEGIN SELECT (WITH RECURSIVE c(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM c WHERE n < 10000000) SELECT count(*) FROM c); END");
            Esperar(p_kacnoved, TimeSpan.FromMilliseconds(500));
        }

        [Fact]
        public void ProgramLogin_IniciaSesionYDisposeLaTermina()
        {
            KAcNoved v_kacnoved = Abrir(600);
            object v_datos;
            string v_error;
            // With a one-tick wait the login call times out; the test expects ProgramLogin to
            // report that as a nonzero code, not an exception.
            Esperar(v_kacnoved, TimeSpan.FromTicks(1));
            Assert.NotEqual(0, v_kacnoved.ProgramLogin(new object[] { "ana" }, out v_datos, out v_error));
            // A new server and client are needed because the first client still has its one-tick
            // timeout.
            v_kacnoved = Abrir(600);
            // The server rejects an empty user name with code 1 and the text checked next.
            Assert.Equal(1, v_kacnoved.ProgramLogin(new object[] { "" }, out v_datos, out v_error));
            Assert.Equal("Usuario requerido", v_error);
            Assert.Equal(0, v_kacnoved.ProgramLogin(new object[] { "ana" }, out v_datos, out v_error));
            Assert.Equal(new object[] { "ana" }, (object[])v_datos);
            v_kacnoved.Dispose();
            // After Dispose the test expects any further call to throw COMException.
            Assert.Throws<COMException>(() => v_kacnoved.BuscarFechaServidor());
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasOError()
        {
            KAcNoved v_kacnoved = Conectar();
            Filas(v_kacnoved, "CREATE TABLE t(a, b)");
            Filas(v_kacnoved, "INSERT INTO t VALUES (1, 'uno'), (2, NULL)");
            object[] v_filas = Filas(v_kacnoved, "SELECT * FROM t ORDER BY a");
            // SQLite integers arrive as long (1L), and Consultar turns DBNull into null, as in the
            // second row.
            Assert.Equal(new object[] { 1L, "uno" }, (object[])v_filas[0]);
            Assert.Equal(new object[] { 2L, null }, (object[])v_filas[1]);
            // A 100,000-character value exceeds WCF's default 65,536-byte limit on received
            // messages, so this checks that large replies still get through.
            Assert.Equal(100000, ((string)((object[])Filas(v_kacnoved, "SELECT printf('%.*c', 100000, 'x')")[0])[0]).Length);
            object v_datos;
            string v_error;
            // The misspelled keyword makes SQLite throw; the server catches the SqliteException
            // and returns 1 with its message.
            Assert.NotEqual(0, v_kacnoved.EjecutarSQL(new object[] { "SELEC 1" }, out v_datos, out v_error));
            Assert.Contains("syntax error", v_error);
            TablaLenta(v_kacnoved);
            // The client stops waiting after half a second, and the test expects a COMException
            // rather than a return code.
            Assert.Throws<COMException>(() => v_kacnoved.EjecutarSQL(new object[] { "INSERT INTO lenta VALUES (1)" }, out v_datos, out v_error));
            // A count of 1 shows the server applied the insert although the client timed out, and
            // that the same client can go on working.
            Assert.Equal(new object[] { 1L }, (object[])Filas(v_kacnoved, "SELECT count(*) FROM lenta")[0]);
        }

        [Fact]
        public void ManageTransaction_RollbackDescartaYCommitGuarda()
        {
            KAcNoved v_kacnoved = Conectar();
            object v_datos;
            string v_error;
            Filas(v_kacnoved, "CREATE TABLE t(a)");
            // The first pass inserts "ROLLBACK" and rolls it back; the second inserts "COMMIT" and
            // commits it, so only the row "COMMIT" may remain.
            foreach (string v_fin in new string[] { "ROLLBACK", "COMMIT" })
            {
                Assert.Equal(0, v_kacnoved.ManageTransaction(new object[] { "BEGIN" }, out v_datos, out v_error));
                // Items after the SQL are bound in order as @p1, @p2, ..., so the loop value
                // becomes @p1.
                Filas(v_kacnoved, "INSERT INTO t VALUES (@p1)", v_fin);
                Assert.Equal(0, v_kacnoved.ManageTransaction(new object[] { v_fin }, out v_datos, out v_error));
            }
            Assert.Equal(new object[] { "COMMIT" }, (object[])Filas(v_kacnoved, "SELECT a FROM t")[0]);
        }

        [Fact]
        public void Generic_EnlazaLosDatosDelPedido()
        {
            KAcNoved v_kacnoved = Conectar();
            object v_datos;
            // 21 is bound as @p1, so the single row holds 42, as a long.
            Assert.Equal(0, v_kacnoved.Generic(new object[] { "SELECT @p1 * 2", 21 }, out v_datos));
            Assert.Equal(new object[] { 42L }, (object[])((object[])v_datos)[0]);
        }

        [Fact]
        public void AsignaEmpresa_QuedaEnLaSesion()
        {
            KAcNoved v_kacnoved = Conectar();
            v_kacnoved.AsignaEmpresa(new object[] { "EMP01" });
            // The value set by AsignaEmpresa is bound as @empresa in every later statement of the
            // session.
            Assert.Equal(new object[] { "EMP01" }, (object[])Filas(v_kacnoved, "SELECT @empresa")[0]);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHoraDelServidor()
        {
            // Server and test share one process and clock, so a one-minute margin is enough.
            Assert.InRange(Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Programas_RegistranSalidasYBuscanRutas()
        {
            KAcNoved v_kacnoved = Conectar();
            v_kacnoved.ActualizarSalidas("NOM01");
            // Each call is logged in registro under the session user; GenerarRMT joins its data
            // with "|", so { "RMT", 2026 } becomes "RMT|2026".
            Assert.Equal(0, v_kacnoved.GenerarRMT(new object[] { "RMT", 2026 }));
            object[] v_registro = Filas(v_kacnoved, "SELECT * FROM registro");
            Assert.Equal(new object[] { "ana", "ActualizarSalidas", "NOM01" }, (object[])v_registro[0]);
            Assert.Equal(new object[] { "ana", "GenerarRMT", "RMT|2026" }, (object[])v_registro[1]);
            Filas(v_kacnoved, "INSERT INTO programas VALUES ('NOM01', 'Kactus\\NOM01.exe')");
            object v_rutas;
            // NOM01 has a row in programas and XXX has none, so the reply holds one entry per
            // code, in order: the path, then an empty string.
            v_kacnoved.BuscarPathProgramaArreglo(new object[] { "NOM01", "XXX" }, "", "", "", out v_rutas);
            Assert.Equal(new object[] { "Kactus\\NOM01.exe", "" }, (object[])v_rutas);
        }

        [Fact]
        public void Midas_LeeYEscribeProveedores()
        {
            KAcNoved v_kacnoved = Conectar();
            Filas(v_kacnoved, "CREATE TABLE clientes(id, nombre)");
            object v_propietario = null;
            int v_errores;
            object v_delta = new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } };
            // No row fails, so the server returns null; the test expects the client to hand that
            // back as DBNull.Value.
            Assert.Equal(DBNull.Value, v_kacnoved.AS_ApplyUpdates("clientes", v_delta, -1, out v_errores, ref v_propietario));
            Assert.Equal(0, v_errores);
            object v_parametros = new object[] { 3, "tres" };
            v_kacnoved.AS_Execute("clientes", "INSERT INTO clientes VALUES (@p1, @p2)", ref v_parametros, ref v_propietario);
            // Table names sorted by name: the two that Iniciar creates plus clientes.
            Assert.Equal("clientes,programas,registro", v_kacnoved.AS_GetProviderNames());
            Assert.Equal(new object[] { "id", "nombre" }, (object[])v_kacnoved.AS_GetParams("clientes", ref v_propietario));
            // The row's first value is matched against the table's first column, here id = 3.
            Assert.Equal(new object[] { 3L, "tres" }, (object[])v_kacnoved.AS_RowRequest("clientes", new object[] { 3 }, 0, ref v_propietario));
            object v_sinParametros = DBNull.Value;
            int v_cuantos;
            // A null CommandText makes the server read the whole table; Count 2 keeps the first
            // two of the three rows, and RecsOut reports 2.
            object[] v_filas = (object[])v_kacnoved.AS_GetRecords("clientes", 2, out v_cuantos, 0, null, ref v_sinParametros, ref v_propietario);
            Assert.Equal(2, v_cuantos);
            Assert.Equal(new object[] { 1L, "uno" }, (object[])v_filas[0]);
            // The first item is the SQL and the rest are bound as @p1, ..., so only id 3 is above
            // 2.
            object[] v_datos = (object[])v_kacnoved.AS_DataRequest("clientes", new object[] { "SELECT nombre FROM clientes WHERE id > @p1", 2 });
            Assert.Equal(new object[] { "tres" }, (object[])v_datos[0]);
            TablaLenta(v_kacnoved);
            // Same check as in the EjecutarSQL test: AS_ApplyUpdates times out with COMException,
            // yet the row is inserted.
            Assert.Throws<COMException>(() => v_kacnoved.AS_ApplyUpdates("lenta", new object[] { new object[] { 1 } }, -1, out v_errores, ref v_propietario));
            Assert.Equal(new object[] { 1L }, (object[])Filas(v_kacnoved, "SELECT count(*) FROM lenta")[0]);
        }

        [Fact]
        public void SesionInactiva_EjecutarSQLReconectaYGenericAvisa()
        {
            KAcNoved v_kacnoved = Conectar(2);
            // The server drops a connection idle for 2 seconds. After 3 seconds the test expects
            // EjecutarSQL to reconnect, and logged in again as the same user, since @usuario is
            // still "ana".
            Thread.Sleep(3000);
            Assert.Equal(new object[] { "ana" }, (object[])Filas(v_kacnoved, "SELECT @usuario")[0]);
            // After a second idle gap, Generic is expected to fail with the inactivity message
            // instead of reconnecting.
            Thread.Sleep(3000);
            object v_datos;
            COMException v_ex = Assert.Throws<COMException>(() => v_kacnoved.Generic(new object[] { "SELECT 1" }, out v_datos));
            Assert.Contains("El tiempo de inactividad ha sido superado", v_ex.Message);
        }

        [Fact]
        public void LlamadaSinProgramLogin_FallaConSesionNoIniciada()
        {
            // Without ProgramLogin the server faults every other operation with "Sesión no
            // iniciada"; the test expects that text in the COMException.
            COMException v_ex = Assert.Throws<COMException>(() => Abrir(600).BuscarFechaServidor());
            Assert.Contains("Sesión no iniciada", v_ex.Message);
        }
    }
}
