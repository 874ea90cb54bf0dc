/*
 * Exposes a WCF client to COM callers. Each public method converts COM-style object arguments into
 * object[] where the contract needs it, forwards the call to the channel held in com, and turns
 * failures into COMException. Set_Appserver must run first, because it creates the channel and
 * stores the two values it receives. ProgramLogin keeps its input so that InicializaServer can
 * later rebuild the channel and log in again. Some methods answer a CommunicationException or
 * TimeoutException by calling InicializaServer once and repeating the call, while the others
 * rethrow it with the fixed Message text. Dispose closes or aborts the current channel and also
 * runs before each replacement.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KSoPlaniBD.ServiceReference;
using KactusDiscovery;

namespace KSoPlaniBD
{
    /// <summary>
    /// AutoDual generates a dual COM interface for the class itself, so COM clients can bind under
    /// this ProgId to every public member, including the IAppServer ones, through early or late
    /// binding.
    /// </summary>
    [ComVisible(true)] 
    [ClassInterface(ClassInterfaceType.AutoDual), ProgId("KSoPlaniBD.KSoPlani"), Guid("7E24354D-032D-40FC-8BC3-8AD751302DAF")]
    public class KSoPlani : IKSoPlani, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel created by Set_Appserver and null until then. A call made earlier raises a
        /// NullReferenceException, which the general catch of each method wraps into a
        /// COMException.
        /// </summary>
        IKSoPlaniWCF com;
        /// <summary>
        /// Fixed text appended to the exception type name when a channel failure is reported
        /// instead of retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Login input kept by ProgramLogin and replayed by InicializaServer; g_data_out and
        /// g_Txterror only receive the outputs of that replayed login.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Connection values kept by Set_Appserver so that InicializaServer can build a new channel
        /// with the same settings.
        /// </summary>
        string g_valueA;
        string g_valueB;

        public KSoPlani()
        {

        }

        /// <summary>
        /// Rebuilds the channel from the stored values and repeats the last login. Only a login
        /// result of 1 raises a COMException with the returned error text. If the login itself hits
        /// a communication failure or timeout, ProgramLogin returns 0, so nothing is thrown here
        /// and the caller's retry still runs on the new channel. Called before any ProgramLogin, it
        /// replays a null input.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver closes or aborts the old channel before replacing it, so the failed
            // channel is released first.
            Set_Appserver(g_valueA, g_valueB);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        #region IAppServer Members

        /// <summary>
        /// Metodo que termina de hacer los cambios hechos a un dataset
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="Delta"></param>
        /// <param name="MaxErrors"></param>
        /// <param name="ErrorCount"></param>
        /// <param name="OwnerData"></param>
        /// <returns></returns>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object objeto;
            // FaultException is caught first because it derives from CommunicationException. A
            // fault carries an error raised by the service, so it is rethrown with its message and
            // not retried.
            try
            {
                objeto = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller receives a null variant
                // rather than a null reference.
                return objeto == null ? DBNull.Value : objeto;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // One reconnect and retry. This call sits outside any try, so a second failure
                // escapes as the WCF exception itself, not wrapped in a COMException. ErrorCount
                // and OwnerData take the values of the retried call.
                InicializaServer();
                objeto = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return objeto == null ? DBNull.Value : objeto;
            }
            catch (System.TimeoutException e)
            {
                InicializaServer();
                objeto = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return objeto == null ? DBNull.Value : objeto;
            }
            catch (Exception e)
            {
                // Other exceptions are reported as the full type name followed directly by the
                // message, with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Metodo que devuelve un dataset
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="Count"></param>
        /// <param name="RecsOut"></param>
        /// <param name="Options"></param>
        /// <param name="CommandText"></param>
        /// <param name="Params"></param>
        /// <param name="OwnerData"></param>
        /// <returns></returns>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The contract takes the parameters as object[], so the COM inputs are normalised
            // first. A null CommandText becomes empty, and DBNull becomes a one-element array
            // holding an empty string. An object[] passes as it is, and any other value is
            // wrapped, e.g. Params = 5 gives { 5 }.
            if (CommandText == null)
                CommandText = "";

            if (Params is DBNull)
                Params = "";
            
            object[] parametros;
            if (Params is object[] && !(Params is DBNull))
                parametros = (object[])Params;
            else
            {
                parametros = new object[1];
                parametros[0] = Params;
            }
            object objeto;
            try
            {
                objeto = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                // Params is reset to an empty string on return, so values the service writes back
                // into parametros never reach the COM caller; only RecsOut, OwnerData and the
                // result do.
                Params = "";
                return objeto;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // As in AS_ApplyUpdates, one reconnect followed by an unguarded retry with the
                // same normalised parameters.
                InicializaServer();
                objeto = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return objeto;
            }
            catch (System.TimeoutException e)
            {
                InicializaServer();
                objeto = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return objeto;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Metodo que devuelve un dataset con informacion de un stored procedure pasado en  Data
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Unlike AS_GetRecords, any Data that is not DBNull must already be an object[]. The
            // cast runs before the try, so another type surfaces as an InvalidCastException rather
            // than a COMException. DBNull becomes { "" }.
            object[] parametros;
            if (!(Data is DBNull))
                parametros = (object[])Data;
            else
            {
                parametros = new object[1];
                parametros[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, parametros);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Only communication failures are retried here; a timeout is reported with the
                // fixed Message instead.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, parametros);
            }
            catch (System.TimeoutException e)
            {
                // The type name and Message are joined without a separator, whereas the IKSoPlani
                // members further down insert two spaces.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Metodo que devuelve un dataset con el nombre de los servicios disponibles
        /// </summary>
        /// <returns></returns>
        public object AS_GetProviderNames()
        {
            // Same handling as AS_DataRequest: one reconnect and retry on CommunicationException,
            // and the fixed Message on timeout.
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Metodo que devuelve un arreglo de parametros
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="OwnerData"></param>
        /// <returns></returns>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData travels by reference, so after a retry it holds what the retried call
                // returned.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Metodo que corre un stored procedure retornando un valor en el primer registro
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="Row"></param>
        /// <param name="RequestType"></param>
        /// <param name="OwnerData"></param>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is passed through unchanged; the contract's ServiceKnownType of object[]
                // lets an array value serialize where object is declared.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
 
        }
        /// <summary>
        /// Metodo que ejecuta un script.
        /// </summary>
        /// <param name="ProviderName"></param>
        /// <param name="CommandText"></param>
        /// <param name="Params"></param>
        /// <param name="OwnerData"></param>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // No failure is retried here, not even a communication error, which is rethrown
                // with its own message. Params and OwnerData carry values back from the service
                // only when the call succeeds.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        #endregion

        #region Comunes
        /// <summary>
        /// Metodo que realiza el login al servicio
        /// </summary>
        /// <param name="p_data_in">Arreglo de parametros</param>
        /// <param name="p_data_out">Arreglo de retorno</param>
        /// <param name="p_txtError">Error devuelto</param>
        /// <returns></returns>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast, so InicializaServer later replays this input even when
                // the cast or the call below fails.
                g_data_in = p_data_in;
                object[] parametros = (object[])p_data_in;
                object[] parr_p_data_out;
                int pInRegreso = com.ProgramLogin(parametros, out parr_p_data_out, out p_txtError);
                p_data_out = parr_p_data_out;
                return pInRegreso;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Communication failures and timeouts do not throw. The method returns 0, with the
                // exception message in p_txtError and a boxed 0 in p_data_out. InicializaServer
                // only treats a result of 1 as failure, so this path does not stop a reconnect.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                // Other exceptions, such as an InvalidCastException from a p_data_in that is not
                // an array, are wrapped with their message only.
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] parametros;
            // DBNull becomes { "" }. Any other value must be an object[], and this cast sits
            // outside the try.
            if (pDataIN is DBNull)
            {
                parametros = new object[1];
                parametros[0] = "";
            }
            else
                parametros = (object[])pDataIN;
            try
            {
                object[] pObj;
                int pInRegreso = com.Generic(parametros, out pObj);
                pDataOUT = pObj;
                return pInRegreso;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Generic never reconnects: communication failures and timeouts both become a
                // COMException carrying the type name and Message.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #region IKSoPlani Members

        public DateTime BuscarFechaServidor()
        {
            // From here on, channel failures are not retried, and the messages put two spaces
            // between the exception type name and the text.
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a pArrPrograma that is not an array is reported
                // as a COMException naming InvalidCastException.
                object[] parametros = (object[])pArrPrograma;
                object[] pObj;
                com.BuscarPathProgramaArreglo(parametros, pStParams, pStTipUsua, pStCodUsua, out pObj);
                pDataOUT = pObj;
                
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // As in BuscarPathProgramaArreglo, a failed cast is reported as a COMException,
                // and channel failures are not retried.
                object[] parametros = (object[])pDataIN;
                return com.GenerarRMT(parametros);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same conversion and error mapping as GenerarRMT; nothing is returned to the
                // caller.
                object[] parametros = (object[])pDataIN;
                com.AsignaEmpresa(parametros);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            // The only IKSoPlani member that reconnects: a communication failure or timeout calls
            // InicializaServer once and repeats the call.
            try
            {
                object[] parametros = (object[])pDataIN;
                object[] narr_pDataOUT;
                int pInRegreso = com.EjecutarSQL(parametros, out narr_pDataOUT, out pStError);
                pDataOUT = narr_pDataOUT;
                return pInRegreso;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                InicializaServer();
                // The input is cast again because the variables of the try block are out of scope
                // here. The retry is unguarded, so a second failure escapes as the WCF exception
                // itself.
                object[] parametros = (object[])pDataIN;
                object[] narr_pDataOUT;
                int pInRegreso = com.EjecutarSQL(parametros, out narr_pDataOUT, out pStError);
                pDataOUT = narr_pDataOUT;
                return pInRegreso;
            }
            catch (System.TimeoutException e)
            {
                InicializaServer();
                object[] parametros = (object[])pDataIN;
                object[] narr_pDataOUT;
                int pInRegreso = com.EjecutarSQL(parametros, out narr_pDataOUT, out pStError);
                pDataOUT = narr_pDataOUT;
                return pInRegreso;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Must be called before any other member. Stores both values for later reconnects,
        /// releases the current channel, then creates a new one by passing both values unchanged to
        /// ServiceWrapper. On the first call com is still null, so Dispose does nothing.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;
            // The current channel is closed, or aborted when it is faulted, before it is replaced,
            // so that its connection is released.
            Dispose();
            com = new ServiceWrapper<IKSoPlaniWCF>(valueA, valueB).Channel;
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        #region IDisposable Members

        /// <summary>
        /// com keeps the reference to the closed channel afterwards; only Set_Appserver replaces
        /// it.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // Closing a faulted WCF channel throws, so a faulted channel is aborted and a
                // channel in any other state is closed gracefully. The casts assume the channel
                // implements IClientChannel, as WCF channel proxies do.
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                    ((System.ServiceModel.IClientChannel)com).Abort();
                else
                    ((System.ServiceModel.IClientChannel)com).Close();
            }
        }

        #endregion
    
    }
}
