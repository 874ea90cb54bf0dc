// Stand-in for the application server, which can't be had here. It answers from what it is sent,
// so that the library's calls can run: mono KSoPlaniServer.exe PORT PROVIDER...
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KSoPlaniBD.ServiceReference;

namespace KSoPlaniServer
{
    /// <summary>
    /// Una instancia por sesion. Solo ProgramLogin responde antes de iniciar la sesion.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servicio : IKSoPlaniWCF
    {
        static string[] proveedores;
        string usuario;

        static void Main(string[] args)
        {
            Abrir(int.Parse(args[0]), args.Skip(1).ToArray());
            Console.WriteLine("Servidor en net.tcp://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Abre el servicio en net.tcp://localhost:puerto/ con los proveedores dados. Quien lo llama
        /// lo cierra.
        /// </summary>
        public static ServiceHost Abrir(int puerto, params string[] nombres)
        {
            proveedores = nombres;
            ServiceHost host = new ServiceHost(typeof(Servicio));
            host.AddServiceEndpoint(typeof(IKSoPlaniWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/");
            host.Open();
            return host;
        }

        /// <summary>
        /// Escribe la linea de la llamada y falla si la sesion no ha iniciado.
        /// </summary>
        void Llamada(string operacion, object entrada)
        {
            Console.WriteLine(operacion + " " + entrada);
            if (usuario == null)
                throw new FaultException("Sesión no iniciada");
        }

        /// <summary>
        /// Como Llamada, y ademas falla si el proveedor no es uno de los del servidor.
        /// </summary>
        void Proveedor(string operacion, string proveedor)
        {
            Llamada(operacion, proveedor);
            if (!proveedores.Contains(proveedor))
                throw new FaultException("Proveedor desconocido: " + proveedor);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Proveedor("AS_ApplyUpdates", ProviderName);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Proveedor("AS_GetRecords", ProviderName);
            RecsOut = Params.Length;
            return CommandText;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Proveedor("AS_DataRequest", ProviderName);
            return Data.Length;
        }

        public object AS_GetProviderNames()
        {
            Llamada("AS_GetProviderNames", "");
            return string.Join(",", proveedores);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Proveedor("AS_GetParams", ProviderName);
            return ProviderName;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Proveedor("AS_RowRequest", ProviderName);
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Proveedor("AS_Execute", ProviderName);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string nombre = Convert.ToString(pDataIN[0]);
            Console.WriteLine("ProgramLogin " + nombre);
            pDataOUT = null;
            pStError = "";
            if (nombre == "" || Convert.ToString(pDataIN[1]) == "")
            {
                pStError = "Usuario o contraseña vacíos";
                return 1;
            }
            usuario = nombre;
            pDataOUT = new object[] { usuario };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Llamada("Generic", pDataIN[0]);
            pDataOUT = pDataIN;
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Llamada("BuscarFechaServidor", "");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Llamada("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Llamada("BuscarPathProgramaArreglo", pArrPrograma[0]);
            pDataOUT = pArrPrograma;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Llamada("GenerarRMT", pDataIN[0]);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Llamada("AsignaEmpresa", pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Llamada("EjecutarSQL", pDataIN[0]);
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }
}
