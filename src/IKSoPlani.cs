/*
 * Declares the COM-visible interface, under a fixed GUID, that KSoPlani implements. Each member is
 * forwarded to the WCF operation of the same name, but arrays arrive typed as object and results
 * come back through return values or out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace KSoPlaniBD
{
    [ComVisible(true), Guid("3E9F5F94-6F66-4321-9867-0DD86D91CD08")]
    public interface IKSoPlani
    {
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int  EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
