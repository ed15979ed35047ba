/*
 * Starts the key injection server, connects a reader, and runs one PKI key injection with CSK and
 * CEK certificates. It prints the result, rkmsBB, webURL and log, and exits with 0 on success or 1
 * on failure.
 */
using System;
using System.Text;
using IDTechSDK;
using KeyInjectionServices;
using RKIWeb;

namespace Example
{
    /// <summary>
    /// Injects a key into a connected reader through the web services, as a host program does.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            KeyInjectionServer.Start();
            IDT_Device.connectReader(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.ITP);

            byte[] certCSK = Encoding.ASCII.GetBytes("TEST CSK CERTIFICATE");
            byte[] certCEK = Encoding.ASCII.GetBytes("TEST CEK CERTIFICATE");
            string rkmsBB = "", log = "", webURL = "";
            // The protocol is ITP rather than DYNA and the CEK array is non-empty, so this call
            // takes the CEK flow that can also fill webURL.
            bool ok = API.ProcessRKIPKI2_URL(DEVICE_PROTOCOL_Types.ITP, "723T000001", certCSK, certCEK, ref rkmsBB, ref log, ref webURL);

            Console.WriteLine("Result: " + ok);
            Console.WriteLine("rkmsBB: " + rkmsBB);
            Console.WriteLine("webURL: " + webURL);
            Console.WriteLine("Log:");
            Console.WriteLine(log);
            return ok ? 0 : 1;
        }
    }
}
