/*
 * Logs in to the application server named by the command-line host and port, using the user and
 * password from the next two arguments, and prints the return code and error text. Only when the
 * code is 0 does it go on to print the server date, the provider names and one query's result.
 */
using System;
using KSoPlaniBD;

namespace Example
{
    /// <summary>
    /// Hace lo que hace un cliente COM: mono Example.exe HOST PORT USER PASSWORD
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            KSoPlani cliente = new KSoPlani();
            cliente.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            int codigo = cliente.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
            Console.WriteLine("ProgramLogin: " + codigo + " " + error);
            if (codigo == 0)
            {
                Console.WriteLine("BuscarFechaServidor: " + cliente.BuscarFechaServidor());
                string proveedores = (string)cliente.AS_GetProviderNames();
                Console.WriteLine("AS_GetProviderNames: " + proveedores);
                int registros;
                object parametros = 1;
                object propietario = null;
                // The provider names come back as one comma-separated string, so Split(',')[0]
                // picks the first. The query's single parameter is passed as a plain value of 1
                // rather than an array.
                object resultado = cliente.AS_GetRecords(proveedores.Split(',')[0], -1, out registros, 0, "SELECT * FROM EMPLEADOS WHERE COD_EMPR = :COD_EMPR", ref parametros, ref propietario);
                Console.WriteLine("AS_GetRecords: " + resultado + " (" + registros + ")");
            }
            cliente.Dispose();
        }
    }
}
