/*
 * COM-visible contract, with a fixed GUID that COM clients bind to, for setting the service
 * endpoint, logging in and running the service's operations. Its object parameters carry COM
 * variants, which the implementation reshapes into the object arrays the service expects.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace KAcNovedBD
{
    [ComVisible(true)]
    [Guid("E75A2504-1E70-46BD-A02C-388E2D4805CC")]
    public interface IKAcNoved
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel that they all
        /// use.
        /// </summary>
        void Set_Appserver(String pStServidor, String pStServicio);

        int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);

        int Generic(Object pDataIN, out Object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);

        int GenerarRMT(Object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

        int ManageTransaction(object pDataIn, out object pDataOut, out string pStError);
    }
}
