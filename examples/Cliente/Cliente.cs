/*
 * Command-line client for KAcNoved. Arguments 0 and 1 go to Set_Appserver and argument 2 is the
 * user to log in. Each later argument is an SQL statement: its rows are printed tab-separated, or
 * its error text is printed.
 */
using System;
using KAcNovedBD;

namespace Cliente
{
    // Hace la parte del cliente Delphi: crea KAcNoved, se conecta, inicia sesión y ejecuta cada sentencia
    public class Programa
    {
        public static int Main(string[] p_args)
        {
            KAcNoved v_kacnoved = new KAcNoved();
            v_kacnoved.Set_Appserver(p_args[0], p_args[1]);
            object v_datos;
            string v_error;
            // A failed login ends the program with exit code 1; a failed statement only prints its
            // error, and the loop goes on.
            if (v_kacnoved.ProgramLogin(new object[] { p_args[2] }, out v_datos, out v_error) != 0)
            {
                Console.WriteLine(v_error);
                return 1;
            }
            for (int v_i = 3; v_i < p_args.Length; v_i++)
            {
                if (v_kacnoved.EjecutarSQL(new object[] { p_args[v_i] }, out v_datos, out v_error) != 0)
                    Console.WriteLine(v_error);
                else
                {
                    foreach (object[] v_fila in (object[])v_datos)
                        Console.WriteLine(string.Join("\t", v_fila));
                }
            }
            v_kacnoved.Dispose();
            return 0;
        }
    }
}
