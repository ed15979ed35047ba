using System.Text;
using IDTechSDK;
using KeyInjectionServices;
using Xunit;

// The reader and the routing of https requests are static state of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RKIWeb.Tests
{
    /// <summary>
    /// Starts the web services stand-in and connects a reader, as a host program does.
    /// </summary>
    public static class TestReader
    {
        public const string Serial = "723T000001";
        public const string UnknownSerial = "999X000009";
        /// <summary>A reader whose IDG2_URL verification the services answer with their retry reply.</summary>
        public const string RetrySerial = "723T000003";
        public static readonly byte[] TestCSK = Encoding.ASCII.GetBytes("TEST CSK CERTIFICATE");
        public static readonly byte[] ProductionCSK = Encoding.ASCII.GetBytes("PROD CSK CERTIFICATE");
        public static readonly byte[] TestCEK = Encoding.ASCII.GetBytes("TEST CEK CERTIFICATE");

        public static void Connect(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            KeyInjectionServer.Start();
            IDT_Device.connectReader(type, protocol);
        }

        public static void Disconnect()
        {
            KeyInjectionServer.Start();
            IDT_Device.disconnectReader();
        }
    }
}
