// Does the part of the Delphi client that loads KNmSapicBD.KNmSapic through COM: connects, logs in and asks the server's date.
using System;
using KNmSapicBD;

namespace KNmSapicHost
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var sapic = new KNmSapic();
            // args are server, port, user and password, in that order.
            sapic.Set_Appserver(args[0], args[1]);
            object datosout;
            string txtError;
            int resultado = sapic.ProgramLogin(new object[] { args[2], args[3] }, out datosout, out txtError);
            // Success is read from txtError, not from the result: with no server reachable
            // ProgramLogin still returns 0 and fills txtError.
            if (string.IsNullOrEmpty(txtError))
            {
                Console.WriteLine("ProgramLogin: " + resultado + " " + string.Join(",", (object[])datosout));
                Console.WriteLine("BuscarFechaServidor: " + sapic.BuscarFechaServidor());
            }
            else
            {
                Console.WriteLine("ProgramLogin: " + resultado + " " + txtError);
            }
            sapic.Dispose();
        }
    }
}
