/*
 * Console driver that runs the route check and then the key-part query on the serial number given
 * as first argument, printing each return code with its output.
 */
using System;
using MesInterfacelib;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            Interfacelib lib = new Interfacelib();
            string json, msg;
            int rc = lib.CheckSnRoute(args[0], out msg);
            Console.WriteLine("CheckSnRoute: " + rc + " " + msg);
            rc = lib.GetKeyPartsInfo(args[0], out json, out msg);
            Console.WriteLine("GetKeyPartsInfo: " + rc + " " + json + " " + msg);
        }
    }
}
