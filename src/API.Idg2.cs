/*
 * Runs one remote key injection session for a device: it sends the serial number and the two hex
 * strings to the web API, forwards the returned data to the device, builds a key request, and
 * posts the device's receipt back. It then injects the key the API returns, verifies it on the
 * device, and posts the verification receipt. Each web reply feeds the next device command and
 * each device reply feeds the next web call, so the steps must run in this order. Every step
 * appends to strOutputLog and returns a step-specific error code on the first failure.
 */
using System.Web;
using System;
using IDTechSDK;
using IDTechPKI;
using RKIUtility; 
using System.Runtime.CompilerServices;

namespace RKIWeb
{
    public partial class API
    {
         
        //*********************************************************************
        //Name:       ProcessRKI_IDG2
        //Purpose:    This function will request BDK injection from RKI Web API,
        //            inject and verify the key on the device, then send the
        //            receipts back to Web API
        //Parameters: isTest - if true, use the test URL, if false, use the live URL
        //      isMfg - if true, use the RKI Mfg Web API, if false, use the IDT Pki Web API
        //      Serialnum - Serial number
        //
        //Returns:    The return code. It returns RETURN_CODE_OK if success
        //*********************************************************************
        private static RETURN_CODE ProcessRKI_IDG2(bool isTest, bool isMfg, string serialnum, string stringCSK, string stringCEK, ref string rkmsBB, ref string strOutputLog)
        { 
            RKIUtility.RKI rki = new RKIUtility.RKI();
            string keyName = "";
            string keyInfo = "";
            rkmsBB = "";
            byte[] getResponse2 = null;
            // Preallocated buffer passed by ref to every device call after the first; the same
            // variable is reused for the request, injection and verification responses.
            byte[] getKeyResponse2 = new byte[167];
            string deviceData = "";

            string vivoCmdString = "", tempString = "", logString;
            byte[] vivoCmdData;
            // The same value is passed as the fifth argument of every device command in this
            // method.
            int nVivoCmd = 82;
            string asciiCount = "";
            string ceTerminalId = "";

            //Send Thru Web API 
            vivoCmdString = "45353480" + serialnum + stringCSK + "45353080" + stringCEK;
            // On failure SendToWebAPI leaves text in tempString, which is logged before returning.
            if (!SendToWebAPI(isTest, isMfg, vivoCmdString, ref tempString))
            {
                strOutputLog += tempString + Environment.NewLine;
                return RETURN_CODE.ERROR_WEB_RETURN_FAIL;
            }

            // The first reply carries its status in characters 0 to 3, while the later replies
            // carry it in characters 16 to 19. On mismatch everything after the status is logged.
            if (tempString.Substring(0, 4) != Common.ReceiptOK) 
            {
                strOutputLog += tempString.Substring(4, tempString.Length - 4) + Environment.NewLine;
                strOutputLog += "Web API Return Error" + Environment.NewLine;
                return RETURN_CODE.ERROR_WEB_RETURN_FAIL;
            }

            // The payload normally starts at character 20. On the manufacturer path a 3-digit
            // ASCII length and a terminal ID of that length come first. For example, "012" at
            // 20–22 gives an ID at 23–34 and a payload at 35. int.Parse throws if those three
            // characters are not digits.
            int payloadOffset = 20; //default
            int ceTerminalIdLength = 0;
            if (isMfg) //mamufuacturer
            {
                asciiCount = tempString.Substring(20, 3);
                ceTerminalIdLength = int.Parse(asciiCount);
                ceTerminalId = tempString.Substring(20+3, ceTerminalIdLength);
                payloadOffset = 20 + 3 + ceTerminalIdLength; //If there is a change of position, recalculate
            }

            strOutputLog += "Web API Return OK" + Environment.NewLine;

            tempString = tempString.Substring(payloadOffset, tempString.Length - payloadOffset);
            // The first 16 payload characters are kept as keyInfo for
            // Create_KeyRequestCommandString; the rest is hex data for the device.
            keyInfo = tempString.Substring(0, 16);
            deviceData = tempString.Substring(16, tempString.Length - 16);
             
            //Send the EMV Command to Device. Call IDT_Device SDK for getKey
            vivoCmdData = Common.getByteArray(deviceData);
            IDT_Device dev = IDT_Device.SharedController;
            // Only the first byte of each converted hex string is used for the first two
            // arguments. The device data from the web reply is sent unchanged.
            RETURN_CODE rt = dev.device_sendVivoCommandP2_ext(Common.getByteArray("51")[0], Common.getByteArray("45457265")[0], vivoCmdData, ref getResponse2, nVivoCmd, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_OK)
            {
                // The failing code is shown as hexadecimal after a cast to ushort.
                strOutputLog += "EMV command error, response error is " + string.Format("{0:X}", (ushort)rt) + Environment.NewLine;
                return RETURN_CODE.ERROR_DEVICE_RETURN_FAIL;
            }
            strOutputLog += "EMV command OK" + Environment.NewLine;

            if (isMfg) strOutputLog += "CETerminalID: " + ceTerminalId + Environment.NewLine;
 
            //Create RKI CreateKeyReceipt String
            deviceData = "";
            // keyName stays empty for the whole method; keyInfo comes from the first web reply.
            rt = IDTechPKI.RKI.Create_KeyRequestCommandString(keyName, keyInfo, ref deviceData);
            if (rt != RETURN_CODE.RETURN_CODE_OK)
            {
                strOutputLog += "Create_KeyRequest error, response error is " + string.Format("{0:X}", (ushort)rt) + Environment.NewLine;
                return RETURN_CODE.ERROR_CREATE_KEYRECEIPT;
            }

            vivoCmdData = Common.getByteArray(deviceData);
            rt = dev.device_sendVivoCommandP2_ext(Common.getByteArray("51")[0], Common.getByteArray("4553")[0], vivoCmdData, ref getKeyResponse2, nVivoCmd, false, "");
            // The response is converted before rt is checked. On failure the method returns
            // without using deviceData.
            deviceData = Common.getHexStringFromBytes(getKeyResponse2).ToUpper();
            if (rt != RETURN_CODE.RETURN_CODE_OK)
            {
                strOutputLog += "Create_KeyRequest error, response error is " + string.Format("{0:X}", (ushort)rt) + Environment.NewLine;
                return RETURN_CODE.ERROR_DEVICE_RETURN_FAIL;
            } 

            strOutputLog += "BDK RCPT: " + Environment.NewLine;

            //Send Token
            logString = StringConstants.WEB_LOCATE_PATH + serialnum + deviceData;

            if (!SendToWebAPI(isTest, isMfg, logString, ref tempString))
            {
                strOutputLog += tempString;
                return RETURN_CODE.ERROR_WEB_RETURN_FAIL;
            }

            if (tempString.Substring(16, 4) != Common.ReceiptOK)
            {
                strOutputLog += tempString + Environment.NewLine;
                strOutputLog += "Web API Return Error" + Environment.NewLine;
                return RETURN_CODE.ERROR_WEB_RETURN_FAIL;
            }

            strOutputLog += "Web API Return OK request BDK" + Environment.NewLine;

            // This reply is split at a fixed offset of 20 on both paths. Its first 16 characters
            // replace keyInfo, which the verification step below uses.
            tempString = tempString.Substring(20, tempString.Length - 20);
            keyInfo = tempString.Substring(0, 16);
            deviceData = tempString.Substring(16, tempString.Length - 16);

            //Inject the key into the device
            vivoCmdData = Common.getByteArray(deviceData);
            // Sends the key payload with the same command bytes as the first device call; the
            // result is read back into getKeyResponse2.
            rt = dev.device_sendVivoCommandP2_ext(Common.getByteArray("51")[0], Common.getByteArray("45457265")[0], vivoCmdData, ref getKeyResponse2, nVivoCmd, false, "");
            if (rt == RETURN_CODE.RETURN_CODE_OK)
            {
                strOutputLog += "Key injection command OK" + Environment.NewLine;
                deviceData = Common.getHexStringFromBytes(getKeyResponse2).ToUpper();
            }
            else
            {
                strOutputLog += "Key injection command error, response error is " + string.Format("{0:X}", (ushort)rt) + Environment.NewLine;
                return RETURN_CODE.ERROR_DEVICE_RETURN_FAIL;
            }

            //Create RKI Key Verification String
            deviceData = "";
            // Built from the keyInfo of the second web reply, not the first.
            rt = IDTechPKI.RKI.Create_KeyVerificationCommandString(keyName, keyInfo, ref deviceData);
            if (rt != RETURN_CODE.RETURN_CODE_OK)
            {
                strOutputLog += "Create_KeyVerification error, response error is " + string.Format("{0:X}", (ushort)rt) + Environment.NewLine;
                return RETURN_CODE.ERROR_CREATE_KEYRECEIPT;
            }

            vivoCmdData = Common.getByteArray(deviceData);
            rt = dev.device_sendVivoCommandP2_ext(Common.getByteArray("51")[0], Common.getByteArray("4556")[0], vivoCmdData, ref getKeyResponse2, nVivoCmd, false, "");
            if (rt != RETURN_CODE.RETURN_CODE_OK)
            {
                strOutputLog += "Key verification command error, response error is " + string.Format("{0:X}", (ushort)rt) + Environment.NewLine;
                return RETURN_CODE.ERROR_DEVICE_RETURN_FAIL;
            }

            strOutputLog += "Request KeyInjection token, one time token for injection key only" + Environment.NewLine;
            // The verification response, as upper-case hex, becomes the body of the final web
            // call.
            deviceData = Common.getHexStringFromBytes(getKeyResponse2).ToUpper();

            //Send verification receipt
            vivoCmdString = StringConstants.WEB_LOCATE_PATH + serialnum + deviceData;

            if (!SendToWebAPI(isTest, isMfg, vivoCmdString, ref tempString))
            {
                strOutputLog += tempString;
                return RETURN_CODE.ERROR_WEB_RETURN_FAIL;
            }

            // A status of "0000" is handled as success. rkmsBB is set to "NONE", the remaining
            // text goes to EndSecureTask, and RETURN_CODE_OK is returned without the ReceiptOK
            // check below.
            if (tempString.Substring(16, 4) == "0000")
            {
                strOutputLog += tempString + Environment.NewLine;
                tempString = tempString.Substring(20, tempString.Length - 20);
                rkmsBB = "NONE";
                rt = IDTechPKI.UMFG.EndSecureTask(ref tempString);
                return RETURN_CODE.RETURN_CODE_OK;
            }

            // Any status other than "0000" or ReceiptOK ends the session with a logged
            // verification error.
            if (tempString.Substring(16, 4) != Common.ReceiptOK)
            {
                strOutputLog += tempString + Environment.NewLine;
                strOutputLog += "Web API Return Verification Error" + Environment.NewLine;
                return RETURN_CODE.ERROR_WEB_RETURN_FAIL;
            }

            tempString = tempString.Substring(20, tempString.Length - 20);
            // On the ReceiptOK path rkmsBB is the first 16 characters after offset 20. Substring
            // throws if fewer remain. The whole remainder goes to EndSecureTask by ref.
            rkmsBB = tempString.Substring(0, 16);
            rt = IDTechPKI.UMFG.EndSecureTask(ref tempString);
            return RETURN_CODE.RETURN_CODE_OK;
        }

    }
}
