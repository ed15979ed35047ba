/*
 * Runs each certificate-signed key exchange in API against a reader connected through TestReader.
 * Each test picks the reader type and protocol, runs one exchange and checks the returned block by
 * its hex length, the log text and any service address reported in webURL. Whether a CEK is passed
 * (TestCEK or the empty NoCEK) decides between the IDG2_URL and IDG flows, and a test or
 * production CSK decides the address. The failure tests disconnect first or use UnknownSerial and
 * check the failure text, and the value left in rkmsBB.
 */
using IDTechSDK;
using Xunit;
using static RKIWeb.Tests.TestReader;

namespace RKIWeb.Tests
{
    /// <summary>
    /// The certificate-signed exchanges: IDG, IDG_URL and IDG2_URL on IDG readers, NGA on DYNA
    /// readers and NGA2 on SPA2 readers.
    /// </summary>
    public class PkiTests
    {
        private const DEVICE_PROTOCOL_Types Idg = DEVICE_PROTOCOL_Types.ITP;
        private const DEVICE_PROTOCOL_Types Dyna = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_DYNA;
        /// <summary>
        /// An empty CEK makes ProcessRKIPKI2 and ProcessRKIMFG2_URL take the flow without a CEK,
        /// which puts "BlackBox Received" in rkmsBB.
        /// </summary>
        private static readonly byte[] NoCEK = new byte[0];

        [Fact]
        public void ProcessRKIPKI_OnIdgReader_ReceivesTheBlackBox()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            string rkmsBB = "", log = "";

            // The log is passed as the assert message, so a failure shows the whole exchange.
            Assert.True(API.ProcessRKIPKI(Idg, Serial, TestCSK, ref rkmsBB, ref log), log);
            Assert.Equal("BlackBox Received", rkmsBB);
            // Plain ProcessRKIPKI skips the DUKPT KSN 5 step that ProcessRKIPKI2 without a CEK
            // logs (see 194).
            Assert.DoesNotContain("Do Secure DUKPT KSN 5", log);
        }

        [Fact]
        public void ProcessRKIPKI_OnDynaReader_ReturnsTheKeyBlock()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Dyna);
            string rkmsBB = "", log = "";

            Assert.True(API.ProcessRKIPKI(Dyna, Serial, TestCSK, ref rkmsBB, ref log), log);
            // 32 hex digits make a 16-byte key block.
            Assert.Matches("^[0-9A-F]{32}$", rkmsBB);
            Assert.Contains("[Step 5 - CGN-STRINGKEY-VERIFY-RESPONSE]", log);
        }

        [Fact]
        public void ProcessRKIPKI_OnSpectrumPro_TakesItsOwnFunctionIdAndController()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Dyna);
            string otherBB = "", rkmsBB = "", log = "";
            Assert.True(API.ProcessRKIPKI(Dyna, Serial, TestCSK, ref otherBB, ref log), log);

            // The same serial and CSK on a Spectrum Pro must give a different block, which shows
            // the device type changes the function ID and controller used.
            Connect(IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO, Dyna);
            Assert.True(API.ProcessRKIPKI(Dyna, Serial, TestCSK, ref rkmsBB, ref log), log);
            Assert.Matches("^[0-9A-F]{32}$", rkmsBB);
            Assert.NotEqual(otherBB, rkmsBB);
        }

        [Fact]
        public void ProcessRKIPKI_NoReader_Fails()
        {
            Disconnect();
            string rkmsBB = "", log = "";

            Assert.False(API.ProcessRKIPKI(Idg, Serial, TestCSK, ref rkmsBB, ref log));
            Assert.Contains("device_sendVivoCommandP2_ext(10, 00, CSK ..) Failed", log);
            Assert.EndsWith("Call RKI Fail", log);
            // On failure, rkmsBB is set to "nothing" rather than left empty.
            Assert.Equal("nothing", rkmsBB);
        }

        [Theory]
        [InlineData(true, "https://api.rkitest.com/API/API_Local")]
        [InlineData(false, "https://rku.id.tech/API/API_Local")]
        public void ProcessRKIPKI2_URL_WithCEK_RunsIdg2UrlOnTheCertificatesManufacturingAddress(bool testCert, string address)
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            // rkmsBB starts as "x", so the assert of "" shows the call clears it on success.
            string rkmsBB = "x", log = "", webURL = "";

            Assert.True(API.ProcessRKIPKI2_URL(Idg, Serial, testCert ? TestCSK : ProductionCSK, TestCEK, ref rkmsBB, ref log, ref webURL), log);
            Assert.Equal("", rkmsBB);
            Assert.Equal(address, webURL);
            // Only the CEK flow logs a TR31 storage key of 32 hex digits; compare 264.
            Assert.Matches("Generate Storage Key: Success TR31: [0-9A-F]{32}\r\n", log);
        }

        [Fact]
        public void ProcessRKIPKI2_URL_RetryReply_ReturnsTheServersBlock()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            string rkmsBB = "", log = "", webURL = "";

            // RetrySerial makes the services answer verification with their retry reply, and the
            // call then returns their 64-digit (32-byte) block.
            Assert.True(API.ProcessRKIPKI2_URL(Idg, RetrySerial, TestCSK, TestCEK, ref rkmsBB, ref log, ref webURL), log);
            Assert.Matches("^[0-9A-F]{64}$", rkmsBB);
        }

        [Fact]
        public void ProcessRKIPKI2_WithoutCEK_RunsIdgWithTheManufacturingBlock()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            string rkmsBB = "", log = "";

            Assert.True(API.ProcessRKIPKI2(Idg, Serial, TestCSK, NoCEK, ref rkmsBB, ref log), log);
            Assert.Equal("BlackBox Received", rkmsBB);
            // The DUKPT KSN 5 step logs a KSN of 16 hex digits on the following line.
            Assert.Matches("Do Secure DUKPT KSN 5 and Post to RKi Portal\r\n[0-9A-F]{16}\r\n", log);
        }

        [Theory]
        [InlineData(true, "RKI Mode:TEST", "https://rkutest.id.tech/API/API_Local")]
        [InlineData(false, "RKI Mode:Production", "https://rku.id.tech/API/API_Local_FileSigned")]
        public void ProcessRKIMFG_URL_OnIdgReader_ReturnsTheKeySlot(bool testCert, string mode, string address)
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            string rkmsBB = "", log = "", webURL = "";

            Assert.True(API.ProcessRKIMFG_URL(Idg, Serial, testCert ? TestCSK : ProductionCSK, ref rkmsBB, ref log, ref webURL), log);
            // On an IDG reader the result is one byte of two hex digits. The log starts with the
            // mode, and the production certificate gets its own file-signed address.
            Assert.Matches("^[0-9A-F]{2}$", rkmsBB);
            Assert.StartsWith(mode, log);
            Assert.Equal(address, webURL);
        }

        [Fact]
        public void ProcessRKIMFG_URL_OnDynaReader_ReturnsTheKeyBlock()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Dyna);
            string rkmsBB = "", log = "", webURL = "";

            Assert.True(API.ProcessRKIMFG_URL(Dyna, Serial, TestCSK, ref rkmsBB, ref log, ref webURL), log);
            Assert.Matches("^[0-9A-F]{32}$", rkmsBB);
        }

        [Fact]
        public void ProcessRKIMFG_URL_UnknownSerial_LogsTheServersText()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            string rkmsBB = "", log = "", webURL = "";

            Assert.False(API.ProcessRKIMFG_URL(Idg, UnknownSerial, TestCSK, ref rkmsBB, ref log, ref webURL));
            // The services' reply text is logged with its leading digits.
            Assert.Contains("9999UNKNOWN SERIAL", log);
            Assert.Contains(" Call RKI Failed.", log);
            Assert.Equal("nothing", rkmsBB);
        }

        [Fact]
        public void ProcessRKIMFG_URL_UnknownSerialOnDynaReader_LogsNgasCodeAndText()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Dyna);
            string rkmsBB = "", log = "", webURL = "";
            // The expected log tail formats this code's value in hex after " Call RKI Failed.",
            // then appends its error string and a line break.
            RETURN_CODE code = RETURN_CODE.RETURN_CODE_KEYREGEN__SERVER_SEND_FAIL;

            Assert.False(API.ProcessRKIMFG_URL(Dyna, UnknownSerial, TestCSK, ref rkmsBB, ref log, ref webURL));
            Assert.StartsWith("UNKNOWN SERIAL [COMPLETED]", log);
            Assert.EndsWith(string.Format(" Call RKI Failed.(0x{0:X})", (ushort)code) + errorCode.getErrorString(code) + "\r\n", log);
        }

        [Fact]
        public void ProcessRKIMFG_URL_NoReader_LogsTheDeviceError()
        {
            Disconnect();
            string rkmsBB = "", log = "", webURL = "";

            Assert.False(API.ProcessRKIMFG_URL(Idg, Serial, TestCSK, ref rkmsBB, ref log, ref webURL));
            // With no reader, the failure comes from the end-of-injection command sent to the
            // device.
            Assert.Contains("Error: Failed to send End Key Injection to device", log);
        }

        [Fact]
        public void ProcessRKIMFG2_URL_OnIdgReader_RunsIdg2UrlWithCEKAndIdgWithout()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_VP5300, Idg);
            string rkmsBB = "x", log = "", webURL = "";

            Assert.True(API.ProcessRKIMFG2_URL(Idg, Serial, TestCSK, TestCEK, ref rkmsBB, ref log, ref webURL), log);
            Assert.Equal("", rkmsBB);
            Assert.Equal("https://rkutest.id.tech/API/API_Local", webURL);
            // No TR31 line here, unlike ProcessRKIPKI2_URL at 173.
            Assert.DoesNotContain("TR31", log);

            // Only log is cleared. rkmsBB still holds "" from the first call, so "BlackBox
            // Received" must come from the second call.
            log = "";
            Assert.True(API.ProcessRKIMFG2_URL(Idg, Serial, TestCSK, NoCEK, ref rkmsBB, ref log, ref webURL), log);
            Assert.Equal("BlackBox Received", rkmsBB);
        }

        [Fact]
        public void ProcessRKIMFG2_URL_OnSpa2Reader_ReturnsTheKeyBlock()
        {
            Connect(IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO, DEVICE_PROTOCOL_Types.SPA2);
            string rkmsBB = "", log = "", webURL = "";

            Assert.True(API.ProcessRKIMFG2_URL(DEVICE_PROTOCOL_Types.SPA2, Serial, TestCSK, TestCEK, ref rkmsBB, ref log, ref webURL), log);
            // On SPA2 the result is 20 hex digits (10 bytes).
            Assert.Matches("^[0-9A-F]{20}$", rkmsBB);
        }

        [Fact]
        public void ProcessRKIMFG2_URL_OnSpa2ReaderNotConnected_Fails()
        {
            Disconnect();
            string rkmsBB = "", log = "", webURL = "";

            Assert.False(API.ProcessRKIMFG2_URL(DEVICE_PROTOCOL_Types.SPA2, Serial, TestCSK, TestCEK, ref rkmsBB, ref log, ref webURL));
            Assert.Contains("KEY CERTIFICATION CMD SEND TO DEVICE RET CODE", log);
            Assert.EndsWith("Failed to process RKI.\r\n", log);
            // On SPA2 a failure leaves "F000" in rkmsBB, not "nothing" as on the other paths.
            Assert.Equal("F000", rkmsBB);
        }
    }
}
