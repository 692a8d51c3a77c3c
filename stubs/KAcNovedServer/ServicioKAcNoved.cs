// Stand-in for the KAcNoved application server (Kactus's back end), which can't be had here:
// the operations of IKAcNovedWCF for one session, computed plainly on the server's SQLite database.
using System;
using System.Collections.Generic;
using System.Linq;
using KAcNovedBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KAcNovedServer
{
    public class ServicioKAcNoved : IKAcNovedWCF, IDisposable
    {
        private SqliteConnection g_conexion;
        private object g_empresa;

        public string Usuario { get; private set; }

        public ServicioKAcNoved(string p_cadena)
        {
            g_conexion = new SqliteConnection(p_cadena);
            g_conexion.Open();
        }

        public void Dispose()
        {
            g_conexion.Dispose();
        }

        // Toda sentencia recibe @usuario, @empresa y los demás datos del pedido como @p1, @p2, ...
        private object[] Consultar(string p_sql, IEnumerable<object> p_parametros)
        {
            using (SqliteCommand v_comando = g_conexion.CreateCommand())
            {
                v_comando.CommandText = p_sql;
                v_comando.Parameters.AddWithValue("@usuario", (object)Usuario ?? DBNull.Value);
                v_comando.Parameters.AddWithValue("@empresa", g_empresa ?? DBNull.Value);
                int v_numero = 1;
                foreach (object v_valor in p_parametros)
                    v_comando.Parameters.AddWithValue("@p" + v_numero++, v_valor ?? DBNull.Value);
                List<object> v_filas = new List<object>();
                using (SqliteDataReader v_lector = v_comando.ExecuteReader())
                {
                    while (v_lector.Read())
                    {
                        object[] v_fila = new object[v_lector.FieldCount];
                        v_lector.GetValues(v_fila);
                        v_filas.Add(v_fila.Select(c => c is DBNull ? null : c).ToArray());
                    }
                }
                return v_filas.ToArray();
            }
        }

        private static object[] PrimeraColumna(object[] p_filas)
        {
            return p_filas.Select(f => ((object[])f)[0]).ToArray();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string v_usuario = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            pDataOUT = new object[0];
            if (v_usuario == "")
            {
                pStError = "Usuario requerido";
                return 1;
            }
            Usuario = v_usuario;
            pDataOUT = new object[] { v_usuario };
            pStError = "";
            return 0;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pStError = "";
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1));
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            string v_error;
            return EjecutarSQL(pDataIN, out pDataOUT, out v_error);
        }

        public int ManageTransaction(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            string v_orden = Convert.ToString(pDataIn[0]);
            if (v_orden != "BEGIN" && v_orden != "COMMIT" && v_orden != "ROLLBACK")
            {
                pDataOut = new object[0];
                pStError = "Operación de transacción no válida: " + v_orden;
                return 1;
            }
            return EjecutarSQL(new object[] { v_orden }, out pDataOut, out pStError);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            g_empresa = pDataIN[0];
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Consultar("INSERT INTO registro VALUES (@usuario, 'ActualizarSalidas', @p1)", new object[] { pStCodProg });
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Consultar("INSERT INTO registro VALUES (@usuario, 'GenerarRMT', @p1)", new object[] { string.Join("|", pDataIN) });
            return 0;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(c => PrimeraColumna(Consultar("SELECT ruta FROM programas WHERE codigo = @p1", new object[] { c })).FirstOrDefault() ?? "").ToArray();
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", PrimeraColumna(Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0])));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] v_filas = Consultar(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + ProviderName : CommandText, Params);
            if (Count >= 0)
                v_filas = v_filas.Take(Count).ToArray();
            RecsOut = v_filas.Length;
            return v_filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> v_errores = new List<object>();
            foreach (object[] v_fila in (object[])Delta)
            {
                try
                {
                    Consultar("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", v_fila.Select((c, i) => "@p" + (i + 1))) + ")", v_fila);
                }
                catch (SqliteException ex)
                {
                    v_errores.Add(ex.Message);
                }
            }
            ErrorCount = v_errores.Count;
            return v_errores.Count > 0 ? v_errores.ToArray() : null;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Consultar(CommandText, Params as object[] ?? new object[] { Params });
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return PrimeraColumna(Consultar("SELECT name FROM pragma_table_info(@p1)", new object[] { ProviderName }));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object v_columna = ((object[])AS_GetParams(ProviderName, ref OwnerData))[0];
            return Consultar("SELECT * FROM " + ProviderName + " WHERE " + v_columna + " = @p1", new object[] { ((object[])Row)[0] }).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Consultar((string)Data[0], Data.Skip(1));
        }
    }
}
