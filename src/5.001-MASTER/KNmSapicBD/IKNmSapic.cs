/*
 * Declares the COM-visible contract, with a fixed interface Guid, that KNmSapic implements. Arrays
 * and outputs are typed as object so COM callers can pass variants; the class casts them to the
 * typed service calls.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmSapicBD
{
    [Guid("E760583A-6FDB-49D8-8A25-BF9E82BB744A"), ComVisible(true)]
    public interface IKNmSapic
    {
        void Set_Appserver(string valueA, string valueB);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}
