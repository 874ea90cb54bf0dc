using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KSoPlaniServer;
using Xunit;

namespace KSoPlaniBD.Tests
{
    /// <summary>
    /// Abre el servidor sustituto en un puerto libre de loopback para todas las pruebas de la clase.
    /// </summary>
    public class Servidor : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the port is already chosen when
        /// Abrir uses it.
        /// </summary>
        public readonly string Puerto = PuertoLibre();
        readonly ServiceHost host;

        public Servidor()
        {
            // Servicio keeps the provider list in a static field, so every open host shares it.
            // The second host in the reconnect test passes the same names, which leaves the list
            // unchanged.
            host = Servicio.Abrir(int.Parse(Puerto), "Empleados", "Nomina");
        }

        public static string PuertoLibre()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped before
            // the number is returned, which frees the port for the service to bind.
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto.ToString();
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    /// <summary>
    /// Cada trabajo de KSoPlani, llamado como lo llama un cliente COM, contra el servidor sustituto.
    /// </summary>
    public class KSoPlaniTests : IClassFixture<Servidor>, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test gets its own
        /// client, and Dispose below closes it.
        /// </summary>
        readonly KSoPlani cliente = new KSoPlani();
        readonly string puerto;
        object datos;
        string error;
        object propietario;

        public KSoPlaniTests(Servidor servidor)
        {
            puerto = servidor.Puerto;
        }

        public void Dispose()
        {
            cliente.Dispose();
        }

        void Conectar(string puertoServidor)
        {
            cliente.Set_Appserver("localhost", puertoServidor);
            // A non-empty user and password make the stub return 0 and remember "ana" for the
            // session.
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
        }

        /// <summary>
        /// Lo que el servidor escribe en la consola mientras corre la accion.
        /// </summary>
        static string Salida(Action accion)
        {
            // Console.Out is process-wide, so redirecting it also catches what the in-process
            // server writes. The finally block restores the old writer even when the action
            // throws.
            TextWriter anterior = Console.Out;
            StringWriter salida = new StringWriter();
            Console.SetOut(salida);
            try
            {
                accion();
            }
            finally
            {
                Console.SetOut(anterior);
            }
            return salida.ToString();
        }

        [Fact]
        public void Set_AppserverConectaAlServidorDado()
        {
            // The server logs "ProgramLogin " plus the user name, so seeing that line proves the
            // call reached the given port.
            Assert.Contains("ProgramLogin ana", Salida(() => Conectar(puerto)));
        }

        [Fact]
        public void ProgramLoginDevuelveElCodigoDelServidor()
        {
            cliente.Set_Appserver("localhost", puerto);
            // An empty password makes the stub return 1 with this text and leaves the session
            // without a user, so the next call faults.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
            Assert.Equal("Usuario o contraseña vacíos", error);
            // The stub raises FaultException("Sesión no iniciada"). The test expects the client to
            // surface it as a COMException with the same message.
            COMException e = Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
            Assert.Equal("Sesión no iniciada", e.Message);

            Conectar(puerto);
            Assert.Equal(new object[] { "ana" }, (object[])datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void GenericDevuelveCodigoYDatos()
        {
            Conectar(puerto);
            Assert.Equal(0, cliente.Generic(new object[] { "A", 2 }, out datos));
            Assert.Equal(new object[] { "A", 2 }, (object[])datos);
            // The stub echoes pDataIN back, so getting { "" } shows the test expects the client to
            // send DBNull.Value as a one-element array holding "".
            cliente.Generic(DBNull.Value, out datos);
            Assert.Equal(new object[] { "" }, (object[])datos);
        }

        [Fact]
        public void BuscarFechaServidorDevuelveLaFechaDelServidor()
        {
            Conectar(puerto);
            // Client and server share the same clock, so a one-minute window around the local time
            // is enough.
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasLlegaAlServidor()
        {
            Conectar(puerto);
            Assert.Contains("ActualizarSalidas KSO001", Salida(() => cliente.ActualizarSalidas("KSO001")));
        }

        [Fact]
        public void BuscarPathProgramaArregloDevuelveLosDatosDelServidor()
        {
            Conectar(puerto);
            cliente.BuscarPathProgramaArreglo(new object[] { "KSO001", "KSO002" }, "", "A", "ana", out datos);
            Assert.Equal(new object[] { "KSO001", "KSO002" }, (object[])datos);
        }

        [Fact]
        public void GenerarRMTDevuelveElNumeroDelServidor()
        {
            Conectar(puerto);
            // The stub returns pDataIN.Length, which is 3 for three elements.
            Assert.Equal(3, cliente.GenerarRMT(new object[] { "A", "B", "C" }));
        }

        [Fact]
        public void AsignaEmpresaLlegaAlServidor()
        {
            Conectar(puerto);
            Assert.Contains("AsignaEmpresa EMP01", Salida(() => cliente.AsignaEmpresa(new object[] { "EMP01" })));
        }

        [Fact]
        public void EjecutarSQLDevuelveCodigoDatosYError()
        {
            Conectar(puerto);
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal(new object[] { "SELECT 1" }, (object[])datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void LecturasMidasDevuelvenLoDelServidor()
        {
            Conectar(puerto);
            Assert.Equal("Empleados,Nomina", cliente.AS_GetProviderNames());
            Assert.Equal("Nomina", cliente.AS_GetParams("Nomina", ref propietario));
            Assert.Equal("fila", cliente.AS_RowRequest("Empleados", "fila", 0, ref propietario));
            // AS_DataRequest returns Data.Length on the stub. It gives 2 for the two-element array
            // and 1 for DBNull.Value, so the test expects DBNull to be wrapped into a single
            // element.
            Assert.Equal(2, cliente.AS_DataRequest("Empleados", new object[] { 1, 2 }));
            Assert.Equal(1, cliente.AS_DataRequest("Empleados", DBNull.Value));
            int registros;
            object parametros = new object[] { 1, 2 };
            // The stub returns CommandText and sets RecsOut to Params.Length. The test expects a
            // null CommandText to come back as "", registros to be 2, and the ref parametros to
            // come back as "".
            Assert.Equal("", cliente.AS_GetRecords("Empleados", -1, out registros, 0, null, ref parametros, ref propietario));
            Assert.Equal(2, registros);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void AS_GetRecordsEnvuelveParamsQueNoSonArreglo()
        {
            Conectar(puerto);
            int registros;
            foreach (object valor in new object[] { DBNull.Value, 5 })
            {
                object parametros = valor;
                // DBNull.Value and 5 each go out as a one-element Params, so RecsOut is 1 and "Q"
                // is echoed back.
                Assert.Equal("Q", cliente.AS_GetRecords("Empleados", -1, out registros, 0, "Q", ref parametros, ref propietario));
                Assert.Equal(1, registros);
                Assert.Equal("", parametros);
            }
        }

        [Fact]
        public void AS_DataRequestConUnValorQueNoEsArregloFallaSinEnvolver()
        {
            Conectar(puerto);
            // Unlike AS_GetRecords, a plain 5 is not wrapped here. The test expects a raw
            // InvalidCastException rather than a COMException.
            Assert.Throws<InvalidCastException>(() => cliente.AS_DataRequest("Empleados", 5));
        }

        [Fact]
        public void EscriturasMidasLleganAlServidor()
        {
            Conectar(puerto);
            int errores;
            // The stub returns null. The test expects the client to hand back the DBNull.Value
            // instance in its place, with an error count of 0.
            Assert.Same(DBNull.Value, cliente.AS_ApplyUpdates("Empleados", "delta", 0, out errores, ref propietario));
            Assert.Equal(0, errores);
            object parametros = "";
            // AS_Execute returns nothing, so the server's log line is the only evidence that the
            // call arrived.
            Assert.Contains("AS_Execute Empleados", Salida(() => cliente.AS_Execute("Empleados", "DELETE", ref parametros, ref propietario)));
        }

        [Fact]
        public void EjecutarSQLReconectaEIniciaSesionOtraVez()
        {
            string otroPuerto = Servidor.PuertoLibre();
            ServiceHost host = Servicio.Abrir(int.Parse(otroPuerto), "Empleados", "Nomina");
            Conectar(otroPuerto);
            host.Close();
            // Closing and reopening the host on the same port drops the client's session. The new
            // session has no user, so the stub would fault unless EjecutarSQL reconnects and logs
            // in again, which the captured "ProgramLogin ana" shows.
            host = Servicio.Abrir(int.Parse(otroPuerto), "Empleados", "Nomina");
            try
            {
                // The variable is assigned inside the lambda, so C# requires it to be initialized
                // first. Starting at 1 also means a call that never assigns it cannot pass the
                // check for 0.
                int codigo = 1;
                string salida = Salida(() => codigo = cliente.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
                Assert.Equal(0, codigo);
                Assert.Contains("ProgramLogin ana", salida);
                Assert.Equal(new object[] { "SELECT 1" }, (object[])datos);
            }
            finally
            {
                cliente.Dispose();
                host.Close();
            }
        }

        [Fact]
        public void ErroresLleganComoCOMException()
        {
            // With no server set and no login, the test expects a local failure to be converted
            // too: a COMException whose message names NullReferenceException.
            COMException e = Assert.Throws<COMException>(() => cliente.GenerarRMT(new object[] { "A" }));
            Assert.Contains("NullReferenceException", e.Message);

            Conectar(puerto);
            // "Ventas" is not one of the fixture's providers, so the stub's fault text arrives
            // unchanged.
            e = Assert.Throws<COMException>(() => cliente.AS_GetParams("Ventas", ref propietario));
            Assert.Equal("Proveedor desconocido: Ventas", e.Message);
            // Passing the string "A" where an array is expected fails in the client. The test
            // expects the message to start with the full exception type name.
            e = Assert.Throws<COMException>(() => cliente.GenerarRMT("A"));
            Assert.StartsWith("System.InvalidCastException", e.Message);
        }

        [Fact]
        public void DisposeCierraElCanal()
        {
            Conectar(puerto);
            cliente.Dispose();
            // After Dispose, the next call is expected to fail with a COMException naming
            // ObjectDisposedException.
            COMException e = Assert.Throws<COMException>(() => cliente.GenerarRMT(new object[] { "A" }));
            Assert.Contains("ObjectDisposedException", e.Message);
        }
    }
}
