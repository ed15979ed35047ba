/*
 * Drives remote key injection for a connected reader by passing messages between the device and
 * the server. ProcessRKIMFG2_URL turns the signing certificates into upper-case hex and picks one
 * of three handlers: NGA2 for SPA2 devices, the single-certificate IDG handler when there is no
 * CEK, or IDG2_URL otherwise. ProcessRKISYM_NGA runs three rounds in a fixed order. In each round
 * it sends a command to the device, wraps the device's hex reply with the serial number, and posts
 * it to the server. Each round must get a reply starting with "9000" before the next can begin,
 * because the rest of that reply becomes the next device command. ProcessRKISYM and
 * ProcessRKISYMQA both hand off to ProcessRKIRevB.
 */
using System;
using System.Xml.XPath;
using System.Linq;
using System.Timers;
using System.Web;
using System.Configuration;

using System.Security.Cryptography;

using IDTechSDK;
using IDTechPKI;

namespace RKIWeb
{
    public partial class API
    {

        //
        // used to drive the RKI via URL.
        //
        public static bool ProcessRKIMFG2_URL(
            DEVICE_PROTOCOL_Types prottype,
            string serialnum,
            byte[] certCSK, byte[] certCEK,
            ref string rkmsBB, ref string strOutputLog,
            ref string webURL)
        {
            bool bRet = false;

            // Test mode comes from the CSK certificate alone; the branches below only append a log
            // line and set no cookie themselves.
            bool isTest = IDTechPKI.RKI.isTestCert(certCSK);

            //Set the current test mode
            if (!isTest)
            {
                strOutputLog += "Set 'TestMode' cookie to 0 (FALSE).\r\n";
            }
            else
            {
                strOutputLog += "Set 'TestMode' cookie to 1 (TRUE).\r\n";
            }

            string signingCSK = Common.getHexStringFromBytes(certCSK).ToUpper();
            string signingCEK = "";
            // A CEK of 8 bytes or fewer leaves signingCEK empty, which routes non-SPA2 devices to
            // the single-certificate IDG handler.
            if (certCEK.Length > 8)
            {
                signingCEK = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            webURL = string.Empty;

            RETURN_CODE rc = RETURN_CODE.RETURN_CODE_GENERIC_FAIL;

            // RKI NGA Case.
            if (prottype == DEVICE_PROTOCOL_Types.SPA2)
            {
                // signingCEK is either empty or at least 18 hex characters (9 bytes), so in
                // practice this test catches only the empty case.
                if (signingCEK.Length < 8)
                {
                    // NGA requests for CSK and CEK are usually the same.
                    // Without a usable CEK the CSK is sent in its place.
                    signingCEK = signingCSK;
                }

                // strOutputLog is an out argument here, so the test-mode lines logged above are
                // replaced by NGA2's log. Only RETURN_CODE_DO_SUCCESS_COMM_TIMEOUT counts as
                // success. bool.Parse throws if the IVsAreBlank setting is missing or is not true
                // or false.
                rc = ProcessRKI_NGA2(isTest, bool.Parse( ConfigurationManager.AppSettings["IVsAreBlank"] ), serialnum, signingCSK, signingCEK, out rkmsBB, out strOutputLog) == NGA.RETURN_CODE.RETURN_CODE_DO_SUCCESS_COMM_TIMEOUT ? RETURN_CODE.RETURN_CODE_OK : RETURN_CODE.RETURN_CODE_GENERIC_FAIL;
            }
            // RKI URL Case.
            else
            {
                if (string.IsNullOrEmpty(signingCEK))
                {
                    rc = ProcessRKI_IDG(isTest, bool.Parse(ConfigurationManager.AppSettings["IVsAreBlank"]), serialnum, signingCSK, ref rkmsBB, ref strOutputLog);    
                }
                else
                {
                    // Only this handler receives webURL, so every other path returns it as the
                    // empty string set above.
                    rc = ProcessRKI_IDG2_URL(isTest, bool.Parse(ConfigurationManager.AppSettings["IVsAreBlank"]), serialnum, signingCSK, signingCEK, ref rkmsBB, ref strOutputLog, ref webURL);
                }
            }

            if (rc == RETURN_CODE.RETURN_CODE_OK)
            {
                bRet = true;
            }
            else
            {
                strOutputLog += "Failed to process RKI.\r\n";
                // Any failure overwrites whatever rkmsBB the handler left with "F000".
                rkmsBB = "F000";
            }

            return bRet;
        }




        // New Symmetric Py method of RKI.
        public static bool ProcessRKISYM_NGA(bool isTest, string serialnum, string KSID, ref string strOutputLog)
        {
            bool bRet = false;

            string postIP = "", strResult = "";

            // The caller's log is discarded; this method returns only its own messages.
            strOutputLog = "";

            string strKSN = "";

            // Save the KSN/KSI from the deviceInfo (if we have it)
            byte[] response = new byte[255];

            string qry_KSN = "0305F9040200";
            byte[] bytesDevice = Common.getByteArray(qry_KSN);
            
            RETURN_CODE rc = IDTechComm.sendCommand(bytesDevice, ref response, false, "");
            if (rc != RETURN_CODE.RETURN_CODE_OK)
            {
                string[] logmsgArr = new string[] { 
                    "Failed to get KSN or KSI.\r\n",
                    "Error: ", errorCode.getErrorString(rc), string.Format("({0:X4})\r\n", (ushort)rc),
                    "\r\n"};
                strResult = string.Concat(logmsgArr);
                strOutputLog += strResult + "\r\n";
                return bRet;
            }

            // The device reply is turned into upper-case hex; the whole buffer is converted, not a
            // trimmed length.
            strKSN = Common.getHexStringFromBytes(response).ToUpper();

            string rkiCommand = "";
            strResult = "";

            rkiCommand = "0328" + serialnum + strKSN;

            if ( !String.IsNullOrEmpty(KSID) )
            {
                // When KSID is given it is appended after the reply hex; otherwise the command
                // ends with the reply.
                rkiCommand = "0328" + serialnum + strKSN + KSID;
            }

            // postIP is filled by ProcessSymmetricRKI and is logged as the result line below.
            bRet = ProcessSymmetricRKI(isTest, rkiCommand, ref postIP, ref strResult);

            strOutputLog = string.Concat(new string[] { strOutputLog, "Result: ", postIP, "\r\n", "\r\n" });

            if (!bRet || string.IsNullOrEmpty(strResult))
            {
                strOutputLog += strResult + "\r\n";
                return false;
            }

            // Check if 2nd byte is 9000
            if (strResult.Substring(0, 4) != "9000")
            {
                strOutputLog += strResult + "\r\n";
                return false;
            }

            strOutputLog += "Received KSID, requesting CEK.\r\n";

            // The server payload after "9000" is appended to a fixed device prefix; for a reply
            // "9000ABCD" the device gets "0305F9040214ABCD".
            byte[] cmd_CEK = Common.getByteArray("0305F9040214" + strResult.Substring(4, strResult.Length - 4));
            rc = IDTechComm.sendCommand(cmd_CEK, ref response, false, "");
            if (rc != RETURN_CODE.RETURN_CODE_OK)
            {
                string[] logmsgArr = new string[] { 
                    "Failed to get CEK.\r\n",
                    "Error: ", errorCode.getErrorString(rc), string.Format("({0:X4})\r\n", (ushort)rc),
                    "\r\n"};
                strResult = string.Concat(logmsgArr);
                strOutputLog += strResult + "\r\n";
                return false;
            }

            strKSN = Common.getHexStringFromBytes(response).ToUpper();

            strOutputLog += "CEK received.\r\n";

            strResult = "";
            // The CEK reply reuses strKSN and is posted under a different prefix with the same
            // serial-number layout.
            rkiCommand = "0329" + serialnum + strKSN;

            bRet = ProcessSymmetricRKI(isTest, rkiCommand, ref postIP, ref strResult);
            if (!bRet || string.IsNullOrEmpty(strResult))
            {
                strOutputLog += strResult + "\r\n";
                return false;
            }

            if (strResult.Substring(0, 4) != "9000")
            {
                strOutputLog += "Failed to load CEK.\r\n";
                return false;
            }

            strOutputLog += "Sending CSK and CEK\r\n\r\n";

            byte[] cmd_CSK = Common.getByteArray("0305F9040228" + strResult.Substring(4, strResult.Length - 4));
            // This is the only device call given an explicit 5000 ms timeout.
            rc = IDTechComm.sendCommand(cmd_CSK, ref response, false, 5000, "");
            if (rc != RETURN_CODE.RETURN_CODE_OK)
            {
                string[] logmsgArr = new string[] { 
                    "Failed to get CSK.\r\n",
                    "Error: ", errorCode.getErrorString(rc), string.Format("({0:X4})\r\n", (ushort)rc),
                    "\r\n"};
                strResult = string.Concat(logmsgArr);
                strOutputLog += strResult + "\r\n";
                return false;
            }

            strKSN = Common.getHexStringFromBytes(response).ToUpper();

            strOutputLog += "CSK received.\r\n";

            strResult = "";
            rkiCommand = "0330" + serialnum + strKSN;

            bRet = ProcessSymmetricRKI(isTest, rkiCommand, ref postIP, ref strResult);
            if (!bRet || string.IsNullOrEmpty(strResult))
            {
                strOutputLog += strResult + "\r\n";
                return false;
            }

            if (strResult.Substring(0, 4) != "9000")
            {
                // On a CSK failure only the text from the eleventh character onward is logged.
                strOutputLog += strResult.Substring(10, strResult.Length - 10) + "\r\n";
                return false;
            }

            strOutputLog += "Successfully loaded a test key";
            strOutputLog += "\r\n\r\n";

            // bRet is true here, since every failure path above returned false.
            return bRet;
        }




        // New Symmetric Py method of RKI.
        public static bool ProcessRKISYMQA(bool isTest, string serialnum, string KSID, ref string strOutputLog)
        {
            // This differs from ProcessRKISYM only in passing true as the second argument to
            // ProcessRKIRevB.
            return ProcessRKIRevB(isTest, true, serialnum, KSID, ref strOutputLog);
        }




        // New Symmetric Py method of RKI.
        public static bool ProcessRKISYM(bool isTest, string serialnum, string KSID, ref string strOutputLog)
        {
            return ProcessRKIRevB(isTest, false, serialnum, KSID, ref strOutputLog);
        }
    }
}
