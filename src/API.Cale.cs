/*
 * Runs a three-round remote key injection exchange between an RKI web service and the shared
 * IDTech device. Each round posts a request through PostRKICALE, checks a fixed 41-character tail
 * of the reply, and passes the payload it extracts to the device as a vivo command. The device's
 * replies and the command strings built by IDTechPKI.RKI feed the next server request, so the
 * steps must run in this order and share HTTPResponse, strResponse and dataOut. Any failed post,
 * bad reply code or unsuccessful device return appends to strOutputLog and returns false; on
 * success part of the last reply is stored in rkmsBB.
 */
using System;
using System.Web.Services;
using System.Xml.Serialization;


using IDTechSDK;
using IDTechPKI;

namespace RKIWeb
{
    public partial class API
    {
        #region RKI
        /// <summary>
        /// Returns true only after all three server rounds and four device commands succeed; rkmsBB
        /// and strOutputLog are cleared first, so callers see only this run's output.
        /// </summary>
        public static bool ProcessRKICALE(bool isTest, string serialnum, byte[] certCSK, ref string rkmsBB, ref string strOutputLog)
        {

            RKIUtility.RKI RKIobj = new RKIUtility.RKI();        // Create an instance of the RKI object

            RETURN_CODE rc;

                rkmsBB = "";
                strOutputLog = "";

                int iIndex = 0;

                // All the variables used throughout the RKI Command session
                string strRKiccid = "This is the RKI's ICCID";
                string HTTPRequest = "", HTTPResponse = "", strResponse = "";
                string strCommandString = "", strDataOut = "";
                byte[] commandToSend;
                // dataToSend receives the reply to the first device command and is not read again;
                // dataOut, preallocated at 2500 bytes, carries the replies of the later commands.
                byte[] dataToSend = null, dataOut = new byte[2500];

                // Create KeyRequest Command to send to RKI server
                string strCertCSK = Common.getHexStringFromBytes(certCSK).ToUpper();

                // Issue the HTTP request
                HTTPRequest = "method=pkitest.rki_cale&serialnum=" + serialnum + strCertCSK;
                // The first request appends the upper-case hex of certCSK directly after the
                // serial number, with no separator.
                bool b = PostRKICALE(isTest, HTTPRequest, ref HTTPResponse);

                // If there was an HTTP error, there's no reason to continue, so return
                if (!b)
                {
                    strOutputLog += HTTPResponse + "\r\n";
                    strOutputLog += "Sorry an error has occurred in HTTP." + "\r\n";

                    return false;
                }

                // Pull out the response code to see if RKI returned an error.
                if (HTTPResponse.Length < 41 || HTTPResponse.Substring(HTTPResponse.Length - 41, 14) != "<RESPONSECODE>")
                {
                    strOutputLog += HTTPResponse + "\r\n";
                    strOutputLog += "Sorry an error has occurred in RKI." + "\r\n";

                    return false;
                }
                else
                {
                    // The reply must end with a 41-character block that opens with the
                    // 14-character <RESPONSECODE> tag; skipping 15 characters of that block keeps
                    // the last 26. Example: a 100-character reply gives iIndex 74.
                    iIndex = HTTPResponse.Length - 41 + 15;
                    HTTPResponse = HTTPResponse.Substring(iIndex, HTTPResponse.Length - iIndex);
                }

            // HTTPResponse is now 26 characters long, so 26 - 41 + 15 is 0, and this takes the
            // first two characters as the code later passed to Create_KeyRequestCommandString.
            strResponse = HTTPResponse.Substring(HTTPResponse.Length - 41 + 15, 2);

            // Isolate the RKI command string
            iIndex = HTTPResponse.Length - 41 + 21;
            // Likewise 26 - 41 + 21 is 6, so the 20 characters from position 6 to the end become
            // the command sent to the device.
            strDataOut = HTTPResponse.Substring(iIndex, HTTPResponse.Length - iIndex);

            // Convert the command string to a byte array
            commandToSend = Common.getByteArray(strDataOut);

            // cmdLen, bFirmware and strOutputCommand keep these values for every device call
            // below.
            int cmdLen = 0;

            // Send the RKI data received from RKI server to MSR
            IDT_Device IDTObj = IDT_Device.SharedController;
            bool bFirmware = false;
            string strOutputCommand = "";

            // Sends the server's command to the device, with the first bytes parsed from the hex
            // strings "FE" and "20" as the first two arguments.
            rc = IDTObj.device_sendVivoCommandP2_ext(Common.getByteArray("FE")[0], Common.getByteArray("20")[0], commandToSend, ref dataToSend, cmdLen, bFirmware, strOutputCommand);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog += "Sorry an error has occurred.\r\n";
                strOutputLog += "Error device_sendIDGCommand() C ARD RCODE = " + (ushort)rc + "\r\n";

                return false;
            }
            else
            {
                strOutputLog += "MSR has recieved and processed KeyRequestCommand.\r\n";
            }

            // Create KeyRequestCommand to send to MSR
            strCommandString = "";

            // Builds the next device command from the fixed ICCID text and the two-character code
            // taken from the first reply.
            rc = IDTechPKI.RKI.Create_KeyRequestCommandString(strRKiccid, strResponse, ref strCommandString);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog += "Sorry an error has occurred.\r\n";
                strOutputLog += "Error device_getResponseData() GET ARD RCODE = " + (ushort)rc + "\r\n";

                return false;
            }

            commandToSend = Common.getByteArray(strCommandString);

            rc = IDTObj.device_sendVivoCommandP2_ext(Common.getByteArray("FE")[0], Common.getByteArray("24")[0], commandToSend, ref dataOut, cmdLen, bFirmware, strOutputCommand);
            // The device reply in dataOut becomes upper-case hex, which the second server request
            // appends after the serial number.
            strCommandString = Common.getHexStringFromBytes(dataOut).ToUpper();
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog += "Sorry an error has occurred.\r\n";
                strOutputLog += "Error device_getResponseData() GET ARD RCODE = " + (ushort)rc + "\r\n";

                return false;
            }

            strOutputLog += "MSR has returned the key request data.\r\n";

            // Issue HTTPS Request
            HTTPRequest = "method=pkitest.rki_cale&serialnum=" + serialnum + strCommandString;

            b = PostRKICALE(isTest, HTTPRequest, ref HTTPResponse);

            if (!b)
            {
                strOutputLog += HTTPResponse;

                return false;
            }

            // Isolate Response Code
            if (HTTPResponse.Length < 41 || HTTPResponse.Substring(HTTPResponse.Length - 41, 2) != "00")
            {
                strOutputLog += HTTPResponse + "\r\n";
                strOutputLog += "Sorry an error has occurred." + "\r\n";

                return false;
            }

            strOutputLog += "RKI server has accepted the key request.\r\n";

            // Later replies carry a status in the first two characters of their final 41. After
            // trimming to those 41, characters 2 and 3 are the code for the verification command,
            // and everything from position 4 is sent to the device.
            iIndex = HTTPResponse.Length - 41;
            HTTPResponse = HTTPResponse.Substring(iIndex, HTTPResponse.Length - iIndex);

            strResponse = HTTPResponse.Substring(2, 2);
            strDataOut = HTTPResponse.Substring(4, HTTPResponse.Length - 4);

            // Send the Key Request Response data received from RKI server to MSR
            commandToSend = Common.getByteArray(strDataOut);

            // Reuses command FE 24, this time carrying the server's key request response.
            rc = IDTObj.device_sendVivoCommandP2_ext(Common.getByteArray("FE")[0], Common.getByteArray("24")[0], commandToSend, ref dataOut, cmdLen, bFirmware, strOutputCommand);
            if (rc == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog += "MSR has received and processed Key Request Response Command data.\r\n";
                strCommandString = Common.getHexStringFromBytes(dataOut).ToUpper();
            }
            else
            {
                strOutputLog += "Sorry an error has occurred.\r\n";
                strOutputLog += "Error device_sendIDGCommand() C ARD RCODE = " + (ushort)rc + "\r\n";

                return false;
            }

            // Create KeyVerificationCommand to send to MSR
            strCommandString = "";
            // Uses the strResponse taken from the second reply, which replaced the one from the
            // first.
            rc = IDTechPKI.RKI.Create_KeyVerificationCommandString(strRKiccid, strResponse, ref strCommandString);

            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog += "Sorry an error has occurred.\r\n";
                strOutputLog += "Error device_getResponseData() GET ARD RCODE = " + (ushort)rc + "\r\n";

                return false;
            }

            commandToSend = Common.getByteArray(strCommandString);

            // Sends the verification command under FE 22; its reply in dataOut is hex-encoded
            // below for the third request.
            rc = IDTObj.device_sendVivoCommandP2_ext(Common.getByteArray("FE")[0], Common.getByteArray("22")[0], commandToSend, ref dataOut, cmdLen, bFirmware, strOutputCommand);
            if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog += "Sorry an error has occurred.\r\n";
                strOutputLog += "Error device_sendIDGCommand() C ARD RCODE = " + (ushort)rc + "\r\n";

                return false;
            }

            strOutputLog += "MSR has received and processed KeyVerificationCommand.\r\n";

            strCommandString = Common.getHexStringFromBytes(dataOut).ToUpper();

            // Issue HTTPS Request
            HTTPRequest = "method=pkitest.rki_cale&serialnum=" + serialnum + strCommandString;

            b = PostRKICALE(isTest, HTTPRequest, ref HTTPResponse);

            if (!b)
            {
                strOutputLog += HTTPResponse;

                return false;
            }

            // Uses the same 41-character tail check as the second round; a reply shorter than 41
            // characters fails here instead of reaching Substring.
            if (HTTPResponse.Length < 41 || HTTPResponse.Substring(HTTPResponse.Length - 41, 2) != "00")
            {
                strOutputLog += HTTPResponse + "\r\n";
                strOutputLog += "Sorry an error has occurred." + "\r\n";

                return false;
            }
            else
            {
                iIndex = HTTPResponse.Length - 41;
                HTTPResponse = HTTPResponse.Substring(iIndex, HTTPResponse.Length - iIndex);
            }

            // Takes the four characters that follow the two-character status, positions 2 to 5 of
            // the 41-character tail.
            rkmsBB = HTTPResponse.Substring(2, 4);

            // HTTPResponse is passed by ref; the result is stored in rc but not checked before
            // returning true.
            rc = IDTechPKI.UMFG.EndSecureTask(ref HTTPResponse);
            return true;
        }
        #endregion

      }
}
