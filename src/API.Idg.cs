/*
 * Runs a three-round remote key injection exchange between a web service and the connected reader.
 * Each round posts the serial number plus a hex payload through SendToWebAPI and checks a
 * two-character "00" status. The payload from the reply goes to the reader as a class 10 command:
 * subcommand 00 first, then 01 for the key request, 05 for injection and 02 for verification. The
 * order is fixed because each post carries the reader's previous reply, and each device command
 * carries the service's previous answer. Every failure appends to strOutputLog and returns its own
 * error code, and strOutputLog is only appended to, so the caller's earlier text is kept.
 */
using System;
namespace RKIWeb
{
    public partial class API
    {

        /// <summary>
        /// Returns RETURN_CODE_DO_SUCCESS only after all three posts and all four device commands
        /// have succeeded. Server failures map to SERVER_FAIL, bad statuses or builder errors to
        /// INVALID_INPUT, and reader errors to DEVICE_FAIL.
        /// </summary>
        private static IDTechSDK.RETURN_CODE ProcessRKI_IDG(bool isTest, bool isMfg, string serialnum, string stringCSK, ref string rkmsBB, ref string strOutputLog)
        {
            RKIUtility.RKI rki = new RKIUtility.RKI();
            
            IDTechSDK.RETURN_CODE returnCode;
            // The sequence ID is never assigned, so both the key request and the key verification
            // strings are built with an empty sequence ID.
            string sequenceID = "";
            string keyID = "";
            byte[] commandBytes = null;
            // This 1024-byte buffer is passed by ref to the 01, 05 and 02 commands in turn. Its
            // hex form is what gets posted after 01 and after 02.
            byte[] returnData = new byte[1024];
            string verifyLabel = "";
            byte[] verifyLabelBytes = null;
            string apiResponse = "";
            // Cleared up front so every early return leaves rkmsBB empty.
            rkmsBB = "";
            int offset = 0;

            // The first request is the serial number followed directly by the CSK string, with no
            // separator.
            string request = serialnum + stringCSK;
            string resultB64 = "";
            bool result = SendToWebAPI(isTest, isMfg, request, ref apiResponse);
            if (false == result)
            {
                // On a failed call, whatever SendToWebAPI left in apiResponse is copied into the
                // log.
                strOutputLog = strOutputLog + apiResponse + "\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_SERVER_FAIL;
            }
            // Substring throws ArgumentOutOfRangeException if the response is shorter than two
            // characters.
            string status = apiResponse.Substring(0, 2);
            if (status != "00")
            {
                strOutputLog = strOutputLog + apiResponse + "\r\n";
                strOutputLog = strOutputLog + "ERROR:\tUnknown status code returned from API...";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_INVALID_INPUT;
            }
            offset = 2;
            int messageLength = 1 << 28;
            if (isMfg)
            {
                // In manufacturing mode a three-digit decimal length and a block of that length
                // follow the status. For example, "00" + "012" + 12 characters moves offset to 2 +
                // 3 + 12 = 17.
                messageLength = int.Parse(apiResponse.Substring(offset, 3)); // length
                resultB64 = apiResponse.Substring(offset + 3, messageLength);
                offset += (3 + messageLength);
            }
            strOutputLog = strOutputLog + "Begin Mfg Time Secure RKi\r\n";
            // The rest of the response is an 8-character key ID followed by the hex payload for
            // subcommand 00.
            apiResponse = apiResponse.Substring(offset, apiResponse.Length - offset);
            keyID = apiResponse.Substring(0, 8);
            verifyLabel = apiResponse.Substring(8, apiResponse.Length - 8);
            commandBytes = Common.getByteArray(verifyLabel);
            int processLength = 0;    

            returnCode = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("10")[0], Common.getByteArray("00")[0], commandBytes,
                  ref verifyLabelBytes, processLength, false, "");

            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // The code is formatted as unsigned hex, so a return code of 65 appears in the log
                // as "(0x41)".
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext(10, 00, CSK ..) Failed - ERROR# " + "(" + string.Format("0x{0:X}", (ushort)returnCode) + ")\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_DEVICE_FAIL;
            }

            strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext(10, 00, CSK ..) Passed\r\n";

            if (isMfg)
            {
                // resultB64 is only filled in manufacturing mode, so it is only logged there.
                strOutputLog = strOutputLog + "Do Secure DUKPT KSN 5 and Post to RKi Portal\r\n" + resultB64 + "\r\n";
            }
            // Request a Key Request
            verifyLabel = "";
            // verifyLabel is reset so it holds only the new key request, which is built from the
            // key ID taken from the first response.
            returnCode = IDTechPKI.RKI.Create_KeyRequestCommandString(sequenceID, keyID, ref verifyLabel);
            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "Create_KeyRequestCommandString() Failed - ERROR# " + "(" + string.Format("0x{0:X}", (ushort)returnCode) + ")\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_INVALID_INPUT;
            }

            // Send Key Injection token to encryption device
            commandBytes = Common.getByteArray(verifyLabel);
            returnCode = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("10")[0], Common.getByteArray("01")[0], commandBytes,
                  ref returnData, processLength, false, "");
            // The reply is converted to uppercase hex before the return code is checked. It is
            // only used once the command has succeeded.
            verifyLabel = Common.getHexStringFromBytes(returnData);
            verifyLabel = verifyLabel.ToUpper();
            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext() Failed - ERROR# " + "(" + string.Format("0x{0:X}", (ushort)returnCode) + ")\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_DEVICE_FAIL;
            }
            else
            {
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext(10, 01, KEYREQ ..) Passed: SESSION 3\r\n";
            }

            // Post Key Request to Portal Server

            request = serialnum + verifyLabel;
            // The second post sends the serial number plus the reader's uppercase hex reply to the
            // key request.
            result = SendToWebAPI(isTest, isMfg, request, ref apiResponse);
            if (!result)
            {
                strOutputLog = strOutputLog + apiResponse;
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_SERVER_FAIL;
            }

            // Receive Key Injection token from portal server to encryption device
            status = apiResponse.Substring(0, 2);
            if (status != "00")
            {
                strOutputLog = strOutputLog + apiResponse + "\r\n";
                strOutputLog = strOutputLog + "ERROR:\tUnknown status code returned from API...";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_INVALID_INPUT;
            }
            strOutputLog = strOutputLog + "Secure DUKPT KSN 5 Completed\r\n";
            offset = 2;

            // In both modes this response has no length block: two status characters, an
            // 8-character key ID, then the injection payload for subcommand 05.
            apiResponse = apiResponse.Substring(offset, apiResponse.Length - offset);
            // This key ID replaces the first one and is the ID used to build the verification
            // string.
            keyID = apiResponse.Substring(0, 8);
            verifyLabel = apiResponse.Substring(8, apiResponse.Length - 8);
            commandBytes = Common.getByteArray(verifyLabel);

            returnCode = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("10")[0], Common.getByteArray("05")[0], commandBytes,
                  ref returnData, processLength, false, "");
            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext() Failed - ERROR# " + "(" + string.Format("0x{0:X}", (ushort)returnCode) + ")\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_DEVICE_FAIL;
            }
            else
            {
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext(10, 05, KEYINJ ..) Passed: SESSION COMPLETE\r\n";
            }

            verifyLabel = "";
            // The verification string is built from the same empty sequence ID and the key ID from
            // the second response.
            returnCode = IDTechPKI.RKI.Create_KeyVerificationCommandString(sequenceID, keyID, ref verifyLabel);
            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "Create_KeyVerificationCommandString() Failed - ERROR# " + "(" + string.Format("0x{0:X}", (ushort)returnCode) + ")\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_INVALID_INPUT;
            }

            commandBytes = Common.getByteArray(verifyLabel);
            // The verification string goes to the reader with 10/02; the reader's reply in
            // returnData is what the service receives.
            returnCode = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("10")[0], Common.getByteArray("02")[0], commandBytes,
                  ref returnData, processLength, false, "");
            if (returnCode != IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext() Failed - ERROR# " + "(" + string.Format("0x{0:X}", (ushort)returnCode) + ")\r\n";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_DEVICE_FAIL;
            }
            else
            {
                strOutputLog = strOutputLog + "device_sendVivoCommandP2_ext(10, 02, KEYVER ..) Passed\r\n";
            }

            verifyLabel = Common.getHexStringFromBytes(returnData);
            verifyLabel = verifyLabel.ToUpper();

            // The third post carries the reader's verification reply, again as uppercase hex after
            // the serial number.
            request = serialnum + verifyLabel;
            result = SendToWebAPI(isTest, isMfg, request, ref apiResponse);
            if (!result)
            {
                strOutputLog = strOutputLog + apiResponse;
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_SERVER_FAIL;
            }

            // Final status code 
            status = apiResponse.Substring(0, 2);
            // A leading "00" ends the exchange. The full response is logged, rkmsBB is set to a
            // fixed text, and EndSecureTask runs before success is returned.
            if (status == "00")
            {
                strOutputLog = strOutputLog + apiResponse + "\r\n";
                rkmsBB = "BlackBox Received";
                returnCode = IDTechPKI.UMFG.EndSecureTask(ref apiResponse);
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            // offset is still 2 here, so when the leading status is not "00" the third and fourth
            // characters are checked as a second status.
            status = apiResponse.Substring(offset, 2);
            if (status != "00")
            {
                strOutputLog = strOutputLog + apiResponse + "\r\n";
                strOutputLog = strOutputLog + "ERROR:\tUnknown status code returned from API...";
                return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_ENCRYPTION_INVALID_INPUT;
            }

            offset = 2;
            apiResponse = apiResponse.Substring(offset, apiResponse.Length - offset);
            rkmsBB = apiResponse.Substring(offset, apiResponse.Length - offset);

            // EndSecureTask runs on this path too, and success is returned after it.
            returnCode = IDTechPKI.UMFG.EndSecureTask(ref apiResponse);
            return IDTechSDK.RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            
        }
    }

}
