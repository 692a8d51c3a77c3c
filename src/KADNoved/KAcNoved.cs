/*
 * Exposes a remote WCF service to COM clients as a registered class, with one method for each
 * service operation. Set_Appserver must run first to build the channel in com. ProgramLogin
 * follows, and its input is kept so that InicializaServer can rebuild the channel and log in again
 * when a call fails with a CommunicationException. Several methods retry their call once after
 * such a reconnect; the others only translate the error. Every exception that is not retried is
 * rethrown as a COMException, and COM variants are reshaped into the object arrays the service
 * contract declares.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using KactusDiscovery;

namespace KAcNovedBD
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KAcNovedBD.KAcNoved")]
    [Guid("3F7B13D4-D316-4502-B77F-6968B0A7112D")]
    [ComVisible(true)]
    public class KAcNoved : IKAcNoved, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Service proxy created by Set_Appserver. It is null until then, so a call made earlier
        /// throws NullReferenceException inside the try, and the general catch turns that into a
        /// COMException.
        /// </summary>
        private ServiceReference.IKAcNovedWCF com;
        /// <summary>
        /// Last input passed to ProgramLogin, which InicializaServer replays after a reconnect.
        /// g_data_out and g_Txterror receive the results of that replay; only the error text is
        /// read back.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Server and service names kept from Set_Appserver, so a reconnect rebuilds a channel to
        /// the same endpoint.
        /// </summary>
        private string g_servidor;
        private string g_servicio;

        public KAcNoved() { }

        /// <summary>
        /// Rebuilds the channel and logs in again with the saved input. The contract requires a
        /// session, so a new channel starts a new session, and the login must be replayed before
        /// the retried call. A nonzero login result is raised as a COMException with the service's
        /// error text. If ProgramLogin throws instead, that exception passes straight to the COM
        /// caller, because it is raised inside the caller's catch block.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) != 0) //EL PROGRAMA NO DEBE TERMINAR SINO SE PIERDE LA VARIABLE DE SESION
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        /// <summary>
        /// Forwards a delta to the service and returns its result. FaultException is caught before
        /// CommunicationException because it derives from it; with the order reversed, service
        /// faults would take the reconnect path.
        /// </summary>
        public Object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Object v_ApplyUpdates;
            try
            {
                v_ApplyUpdates = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM client receives a null
                // variant.
                if (v_ApplyUpdates == null)
                    return System.DBNull.Value;
                else
                    return v_ApplyUpdates;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                // Retries only once: after the reconnect the same call is repeated. An exception
                // from the repeat propagates as raised, since the sibling catch blocks do not
                // handle it.
                this.InicializaServer();
                Object v_ApplyUpdates2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (v_ApplyUpdates2 == null)
                    return System.DBNull.Value;
                else
                    return v_ApplyUpdates2;
            }
            catch (TimeoutException timeEx)
            {
                // The message is the exception's type name followed directly by the inactivity
                // text, with no separator.
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reshapes the COM arguments before calling the service. A null CommandText becomes empty,
        /// a DBNull Params becomes an empty string, and any value that is not an array is wrapped
        /// in a one-element array. For example, Params = 5 is sent as {5} and DBNull is sent as
        /// {""}. Unlike the other retrying methods, this one also reconnects and retries once after
        /// a timeout.
        /// </summary>
        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            Object[] Arreglo;
            if (CommandText == null)
                CommandText = "";
            if (Params is System.DBNull)
                Params = "";

            if ((Params is object[]) && !(Params is System.DBNull))
                Arreglo = (Object[])Params;
            else
            {
                Arreglo = new Object[1];
                Arreglo[0] = Params;
            }

            try
            {
                Object v_GetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Arreglo, ref OwnerData);
                // On success the caller's ref Params is reset to an empty string, so values the
                // service writes back into Arreglo are not returned through it.
                Params = "";
                return v_GetRecords;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                Object v_GetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Arreglo, ref OwnerData);
                Params = "";
                return v_GetRecords;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                Object v_GetRecords = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Arreglo, ref OwnerData);
                Params = "";
                return v_GetRecords;
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// A DBNull Data is sent as {""}. Any other value is cast to an object array outside the
        /// try, so a non-array argument raises InvalidCastException directly rather than a
        /// COMException. A CommunicationException leads to one reconnect and one retry.
        /// </summary>
        public Object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] arreglo;
            if (!(Data is System.DBNull))
                arreglo = (Object[])(Data);
            else
            {
                arreglo = new Object[1];
                arreglo[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arreglo);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, arreglo);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same single reconnect-and-retry on CommunicationException as AS_ApplyUpdates.
        /// All other errors become COMExceptions.
        /// </summary>
        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData travels by reference in both the first call and the retried call.
        /// </summary>
        public Object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other provider calls, this one does not retry after a CommunicationException.
        /// The exception's message is passed straight into the COMException.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Calls the service login and returns its result code. InicializaServer treats zero as
        /// success and any other value as failure.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so a reconnect replays this input even when
                // this login fails.
                g_data_in = p_data_in; // Deja el valor por si la sesion se cae

                // An input that is not an array throws InvalidCastException here. The general
                // catch reports it with its message only.
                Object[] aux1 = (Object[])p_data_in;
                Object[] auxOUT;
                int v_ProgramLogin = com.ProgramLogin(aux1, out auxOUT, out p_txtError);
                p_data_out = auxOUT;

                return v_ProgramLogin;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                if (((System.ServiceModel.IClientChannel)com).State != CommunicationState.Opened)
                {
                    throw new System.Runtime.InteropServices.COMException(commEx.Message);
                }
                else
                {
                    throw new System.Runtime.InteropServices.COMException(commEx.Message);
                }
            }
            catch (TimeoutException timeEx)
            {
                // A timeout is reported through the return value instead of an exception: the
                // result is 1, the output is 0 and the error text is the timeout message.
                // InicializaServer checks for a nonzero result, so a timeout during a reconnect
                // reaches the caller as a COMException with this message.
                p_data_out = 0;
                p_txtError = timeEx.Message;
                return 1;
            }
            catch (System.Exception ex)
            {
                // The message here is used alone, without the type-name prefix that the other
                // methods add.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        /// <summary>
        /// A DBNull input is sent as {""}; any other input is cast to an object array outside the
        /// try. There is no retry: communication failures and timeouts both become a COMException
        /// with the type name and the inactivity message.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            Object[] arreglo;
            if (!(pDataIN is System.DBNull))
                arreglo = (Object[])(pDataIN);
            else
            {
                arreglo = new Object[1];
                arreglo[0] = "";
            }

            try
            {
                Object[] auxOUT;
                int v_Generic = com.Generic(arreglo, out auxOUT);
                pDataOUT = auxOUT;
                return v_Generic;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// There is no retry. From this method on, messages put two spaces between the exception
        /// type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Same translation as BuscarFechaServidor. Nothing is returned to the caller.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The program array is cast inside the try, so a non-array argument becomes a COMException
        /// that names InvalidCastException. The service's output array is returned through
        /// pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT)
        {
            try
            {
                Object[] aux1 = (Object[])pArrPrograma;
                Object[] auxOUT;
                com.BuscarPathProgramaArreglo(aux1, pStParams, pStTipUsua, pStCodUsua, out auxOUT);
                pDataOUT = auxOUT;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged. There is no reconnect on any error.
        /// </summary>
        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                Object[] aux1 = (Object[])(pDataIN);
                return com.GenerarRMT(aux1);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Casts the input inside the try. A failure of the cast or of the call is reported as a
        /// COMException.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                Object[] aux1 = (Object[])(pDataIN);
                com.AsignaEmpresa(aux1);
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// A CommunicationException leads to one reconnect and one retry of the statement. A
        /// timeout is not retried.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] aux1 = (object[])(pDataIN);
                Object[] auxOUT;
                int v_EjecutarSql = com.EjecutarSQL(aux1, out auxOUT, out pStError);
                pDataOUT = auxOUT;
                return v_EjecutarSql;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException)
            {
                // The cast is repeated because the first array variable is scoped to the try
                // block.
                this.InicializaServer();
                object[] aux1 = (object[])(pDataIN);
                Object[] auxOUT;
                int v_EjecutarSql = com.EjecutarSQL(aux1, out auxOUT, out pStError);
                pDataOUT = auxOUT;
                return v_EjecutarSql;
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike EjecutarSQL, this method does not retry. A communication failure becomes a
        /// COMException carrying the inactivity message.
        /// </summary>
        public int ManageTransaction(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] aux1 = (object[])(pDataIn);
                Object[] auxOUT;
                int v_ManageTransaction = com.ManageTransaction(aux1, out auxOUT, out pStError);
                pDataOut = auxOUT;
                return v_ManageTransaction;
            }
            catch (FaultException faultEx)
            {
                throw new System.Runtime.InteropServices.COMException(faultEx.Message);
            }
            catch (CommunicationException commEx)
            {
                throw new System.Runtime.InteropServices.COMException(commEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + g_MensajeInactividad);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Readable text appended to COM error messages for timeouts and for communication failures
        /// that are not retried. It asks the user to sign in again.
        /// </summary>
        String g_MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";


        /// <summary>
        /// Saves the names for InicializaServer, builds a new channel through ServiceWrapper and
        /// replaces com with it. Each call subscribes the empty Faulted handler to the new channel.
        /// </summary>
        public void Set_Appserver(String pStServidor, String pStServicio)
        {
            g_servidor = pStServidor;
            g_servicio = pStServicio;

            com = new ServiceWrapper<ServiceReference.IKAcNovedWCF>(pStServidor, pStServicio).Channel;
            ((System.ServiceModel.IClientChannel)com).Faulted += OnChannelFaulted;
        }

        /// <summary>
        /// Does nothing; recovery happens only when a later call catches a CommunicationException.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel is aborted because calling Close on a faulted WCF channel throws; any
        /// other channel is closed normally. The null check covers instances that never received a
        /// server.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)com).Close();
                }
            }
        }

    }
}
