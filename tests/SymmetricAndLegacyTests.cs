/*
 * Runs the exchanges whose test or production choice comes from the isTest argument, and checks
 * results by hex length, log prefix and log ending. CALE and CALE2 return four hex digits. The
 * symmetric calls log the service address first and a pass or success line last. The legacy tests
 * cover several device types, a two-byte status reply, an unknown serial and a missing reader.
 */
using IDTechSDK;
using Xunit;
using static RKIWeb.Tests.TestReader;

namespace RKIWeb.Tests
{
    /// <summary>
    /// The exchanges that take isTest from the caller: CALE and CALE2, symmetric, RevB and legacy.
    /// </summary>
    public class SymmetricAndLegacyTests
    {
        [Fact]
        public void ProcessRKICALE_ReturnsFourCharactersOfTheLastReply()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.ITP);
            string rkmsBB = "", log = "";

            Assert.True(API.ProcessRKICALE(true, Serial, TestCSK, ref rkmsBB, ref log), log);
            // Four hex digits taken from the last reply of the exchange.
            Assert.Matches("^[0-9A-F]{4}$", rkmsBB);
        }

        [Fact]
        public void ProcessRKICALE_UnknownSerial_LogsTheServersText()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.ITP);
            string rkmsBB = "", log = "";

            Assert.False(API.ProcessRKICALE(false, UnknownSerial, TestCSK, ref rkmsBB, ref log));
            // The services' text is logged with its leading digits, and the log ends with the
            // generic RKI error line.
            Assert.Contains("99UNKNOWN SERIAL", log);
            Assert.EndsWith("Sorry an error has occurred in RKI.\r\n", log);
        }

        [Fact]
        public void ProcessRKICALE2_ReturnsFourCharactersOfTheVerifyReply()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.ITP);
            string rkmsBB = "", log = "";

            Assert.True(API.ProcessRKICALE2(true, Serial, TestCSK, TestCEK, ref rkmsBB, ref log), log);
            Assert.Matches("^[0-9A-F]{4}$", rkmsBB);
        }

        [Fact]
        public void ProcessRKISYM_NGA_WithKsid_LoadsATestKey()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.ITP);
            string log = "";

            // With a KSID, the log's first line gives the service address and its last line
            // reports a test key loaded.
            Assert.True(API.ProcessRKISYM_NGA(false, Serial, "KSID01", ref log), log);
            Assert.StartsWith("Result: https://rki-device.id.tech/RKWT8/RKWT8.DLL\r\n", log);
            Assert.EndsWith("Successfully loaded a test key\r\n\r\n", log);
        }

        [Fact]
        public void ProcessRKISYM_OnVP5300_Passes()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_DYNA);
            string log = "";

            // An empty KSID is passed here and the exchange still passes.
            Assert.True(API.ProcessRKISYM(false, Serial, "", ref log), log);
            Assert.StartsWith("INFO: https://rki-device.id.tech/RKWT8/RKWT8.DLL\r\n", log);
            Assert.EndsWith("* * * SymmetricRKI: PASS * * *\r\n", log);
        }

        [Fact]
        public void ProcessRKISYM_UnknownSerial_LogsTheServersText()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_DYNA);
            string log = "";

            Assert.False(API.ProcessRKISYM(false, UnknownSerial, "", ref log));
            // For an unknown serial, the log ends with the services' text under the RKIREVB_SERIAL
            // label.
            Assert.EndsWith("RKIREVB_SERIAL=99UNKNOWN SERIAL\r\n", log);
        }

        [Fact]
        public void ProcessRKISYMQA_OnItpReader_PassesThroughTheVivoCommands()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP6800, DEVICE_PROTOCOL_Types.ITP);
            string log = "";

            Assert.True(API.ProcessRKISYMQA(true, Serial, "KSID01", ref log), log);
            // The QA variant with isTest true logs a different service address than ProcessRKISYM
            // at 355.
            Assert.StartsWith("INFO: https://ioid-device.id.tech/RKWT10/RKWT10.DLL\r\n", log);
            Assert.EndsWith("* * * SymmetricRKI: PASS * * *\r\n", log);
        }

        /// <summary>
        /// The cases cover three device types and both isTest values.
        /// </summary>
        [Theory]
        [InlineData(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, false)]
        [InlineData(IDT_DEVICE_Types.BT_IDG, true)]
        [InlineData(IDT_DEVICE_Types.BT_KB, false)]
        public void ProcessRKI_Legacy_AppliesTheServersKey(IDT_DEVICE_Types type, bool isTest)
        {
            Connect(type, DEVICE_PROTOCOL_Types.ITP);
            string log = "";

            Assert.True(API.ProcessRKI_Legacy(isTest, Serial, ref log), log);
            Assert.Contains("Received valid RKI... send to device", log);
            Assert.Contains("Setting Default RKI", log);
        }

        [Fact]
        public void ProcessRKI_Legacy_TwoByteStatusReply_FailsAndLogsTheStatusWord()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA, DEVICE_PROTOCOL_Types.ITP);
            byte[] reply = null;
            // After this raw two-byte send, the test expects the legacy exchange to log the status
            // word 0x7F10 and fail before any key is accepted.
            IDTechComm.sendCommand(new byte[] { 0x7F, 0x10 }, ref reply);
            string log = "";

            Assert.False(API.ProcessRKI_Legacy(false, Serial, ref log), log);
            Assert.Contains("ack: 0x7F10 : ", log);
            Assert.DoesNotContain("Received valid RKI", log);
        }

        [Fact]
        public void ProcessRKI_Legacy_UnknownSerial_Fails()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP3300, DEVICE_PROTOCOL_Types.ITP);
            string log = "";

            Assert.False(API.ProcessRKI_Legacy(false, UnknownSerial, ref log));
            Assert.Contains("Received invalid RKI", log);
        }

        [Fact]
        public void ProcessRKI_Legacy_NoReader_Fails()
        {
            Disconnect();
            string log = "";

            Assert.False(API.ProcessRKI_Legacy(false, Serial, ref log));
            // With no reader, the log still holds a "Result = " line.
            Assert.Contains("Result = ", log);
        }
    }
}
