/*
 * Runs a remote key injection between a web key server and the attached device as a chain of
 * relays. First the serial number and CSK go to the server; its reply goes to the device, and a
 * key request built from the returned KSN is sent to the device. The device's answer goes back to
 * the server, that reply goes to the device, and a verification command built from the new KSN is
 * sent to the device. The device's output goes to the server, and a two-character field of the
 * final reply ends up in rkmsBB. Each server reply must carry an expected four-character response
 * ID at offset 8 before it is parsed, and any failed step returns at once with an error code.
 */
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Web;

using RKIUtility;
using IDTechPKI;
using RETURN_CODE = IDTechSDK.RETURN_CODE;

namespace RKIWeb
{
	public partial class API
    {

        /// <summary>
        /// strOutputLog is only appended to, so earlier caller text stays in front of the messages
        /// added here. webURL is refreshed by every SendToWebPKIRKI call and is logged after each
        /// checked reply. rkmsBB is cleared first, so every early return leaves it empty.
        /// </summary>
        private static RETURN_CODE ProcessRKI_IDG_URL(bool isTest, bool isMfg, string serialnum, string stringCSK, ref string rkmsBB, ref string strOutputLog, ref string webURL)
            {
                RKIUtility.RKI rki = new RKIUtility.RKI();
                
                string strServiceType = "APP";
                RETURN_CODE rc;
                // The same "APP" sequence value is given to both the key request builder and the
                // verification command builder.
                string stringBaseSequence = strServiceType;
                string stringKSN = "";
                string stringWebCommand = "";
                byte[] dataOut;
                byte[] dataIn = new byte[512];
                byte[] dataInRespId = null;
                string stringWebServerResponsePKI = "";
                rkmsBB = "";
                // This target value is passed unchanged to every device command in the method.
                int target = 29;
                string stringOrder = "";

                /************************/
                /**** End Secure Task ***/
                /************************/
                stringWebCommand = "ika0rd03" + serialnum + stringCSK;

                int inTextOffset = 0;
                // When the send fails, the response string holds the text that is logged as the
                // error.
                if (!SendToWebPKIRKI(isTest, isMfg, stringWebCommand, ref stringWebServerResponsePKI, ref webURL))
                {
                    strOutputLog += stringWebServerResponsePKI + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }
                // Characters 8 to 11 of a reply hold the response ID. A reply shorter than 12
                // characters makes Substring throw ArgumentOutOfRangeException rather than return
                // an error code.
                string stringRespId = stringWebServerResponsePKI.Substring(8, 4);
                if(stringRespId != "9004")
                {
                    /*** Some type of Error ***/
                    strOutputLog += stringWebServerResponsePKI.Substring(8, (stringWebServerResponsePKI.Length - 8)) + ENDLINE;
                    strOutputLog += webURL + ENDLINE;
                    return RETURN_CODE.PKI_SPECIAL_TASK_ERROR;
                }
                
                /*** Successful End Secure Task ***/
                inTextOffset = 12;
                int varLen = 0;

                // In manufacturing mode, a two-digit decimal length and an order number of that
                // length follow the ID. For example, "05ABCDE" gives varLen 5, stringOrder "ABCDE"
                // and a new offset of 12 + 2 + 5 = 19. Non-digit length characters make int.Parse
                // throw FormatException.
                if (isMfg)
                {
                    varLen = int.Parse(stringWebServerResponsePKI.Substring(inTextOffset, 2));
                    stringOrder = stringWebServerResponsePKI.Substring(inTextOffset + 2, varLen);
                    inTextOffset = inTextOffset + varLen + 2;
                }


                strOutputLog += webURL + ENDLINE;
                // After the header is trimmed, characters 0 to 3 are skipped, characters 4 to 23
                // are the 20-character KSN, and the rest is a hex payload converted to bytes for
                // the device.
                stringWebServerResponsePKI = stringWebServerResponsePKI.Substring(inTextOffset, (stringWebServerResponsePKI.Length - inTextOffset));
                stringKSN = stringWebServerResponsePKI.Substring(4, 20);
                string stringRespPacket = stringWebServerResponsePKI.Substring(24, (stringWebServerResponsePKI.Length - 24));
                dataOut = Common.getByteArray(stringRespPacket);
                // The device's reply to this command is not read; only the return code decides
                // whether to continue.
                rc = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("b5")[0], Common.getByteArray("2d")[0], dataOut, ref dataInRespId, target, false, "");
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strOutputLog += "Error: Failed to send End Key Injection to device if error " + string.Format("{0:X4}", (UInt16)rc) + "." + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }

                /*** Successfully Ended Key Injection ***/
                strOutputLog += "Successfully Ended Key Injection With Device." + ENDLINE;
                if (isMfg)
                {
                    strOutputLog += "Order Number: " + stringOrder + ENDLINE;
                }
                stringRespPacket = "";
                // The key request depends on the KSN parsed from the first reply, so it must come
                // after the first server exchange.
                rc = IDTechPKI.RKI.Create_KeyRequestCommandString(stringBaseSequence, stringKSN, ref stringRespPacket);
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strOutputLog += "Creating IDG Key Requst String Failed if error " + string.Format("{0:X4}", (UInt16)rc) + "." + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }
                dataOut = Common.getByteArray(stringRespPacket);
                rc = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("b5")[0], Common.getByteArray("12")[0], dataOut, ref dataIn, target, false, "");
                // The device reply is hex-encoded and uppercased before the return code is
                // checked, but it is used only on success.
                stringRespPacket = Common.getHexStringFromBytes(dataIn);
                stringRespPacket = stringRespPacket.ToUpper();
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strOutputLog += "Creating IDG Key Requst String Failed if error " + string.Format("{0:X4}", (UInt16)rc) + "." + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }


                strOutputLog += "JSON Data sent to device:" + ENDLINE;
                // The uppercased device reply is appended to the serial number to form the second
                // server request.
                stringWebCommand = "ika0rd02" + serialnum + stringRespPacket;
                if (!SendToWebPKIRKI(isTest, isMfg, stringWebCommand, ref stringWebServerResponsePKI, ref webURL))
                {
                    strOutputLog += stringWebServerResponsePKI;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }
                stringRespId = stringWebServerResponsePKI.Substring(8, 4);
                // The second reply must carry "9002"; any other ID is logged in full and returned
                // as a key-injection error.
                if (stringRespId != "9002")
                {
                    /*** Some type of Error ***/
                    strOutputLog += stringWebServerResponsePKI + ENDLINE;
                    strOutputLog += webURL + ENDLINE;
                    return RETURN_CODE.PKI_KEY_INJECTION_ERROR;
                }

                /*** Sucessful Key Injection Response ***/
                strOutputLog += webURL + ENDLINE;
                // inTextOffset keeps the value computed for the first reply, so in manufacturing
                // mode the same number of characters is skipped here as well.
                stringWebServerResponsePKI = stringWebServerResponsePKI.Substring(inTextOffset, (stringWebServerResponsePKI.Length - inTextOffset));
                // The KSN is replaced with the value in this reply, and the verification command
                // is built from it.
                stringKSN = stringWebServerResponsePKI.Substring(4, 20);
                stringRespPacket = stringWebServerResponsePKI.Substring(24, (stringWebServerResponsePKI.Length - 24));
                dataOut = Common.getByteArray(stringRespPacket);
                rc = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("b5")[0], Common.getByteArray("52")[0], dataOut, ref dataIn, target, false, "");
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strOutputLog += "Device Failed to Process InitTMK Response if error " + string.Format("{0:X4}", (UInt16)rc) + "." + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }

                strOutputLog += "Device Succesffuly Responded to InitTMK Command" + ENDLINE;
                stringRespPacket = Common.getHexStringFromBytes(dataIn);
                stringRespPacket = stringRespPacket.ToUpper();
                stringRespPacket = "";
                // The verification command uses the updated KSN and the same "APP" sequence value.
                rc = IDTechPKI.RKI.Create_KeyVerificationCommandString(stringBaseSequence, stringKSN, ref stringRespPacket);
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strOutputLog += "Error: Failed Key Injection Key Verification with device no data was sent to the RKI Server. Create_KeyVerificationCommandString error " + string.Format("{0:X4}", (UInt16)rc) + "." + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }
                dataOut = Common.getByteArray(stringRespPacket);
                rc = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("b5")[0], Common.getByteArray("4c")[0], dataOut, ref dataIn, target, false, "");
                if (rc != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    strOutputLog += "Error: Device Failed to Process Send Verifiation. Device Failed to Process Send Verification if error " + string.Format("{0:X4}", (UInt16)rc) + "." + ENDLINE;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }
                strOutputLog += "Device Sucessfully Process Get Verifiation" + ENDLINE;
                // The device's verification output is hex-encoded and uppercased, then sent to the
                // server with the serial number.
                stringRespPacket = Common.getHexStringFromBytes(dataIn);
                stringRespPacket = stringRespPacket.ToUpper();
                stringWebCommand = "ika0rd06" + serialnum + stringRespPacket;
                if (!SendToWebPKIRKI(isTest, isMfg, stringWebCommand, ref stringWebServerResponsePKI, ref webURL))
                {
                    strOutputLog += stringWebServerResponsePKI;
                    return RETURN_CODE.RETURN_CODE_ERROR;
                }
                stringRespId = stringWebServerResponsePKI.Substring(8, 4);
                if (stringRespId == "")
                {
                    strOutputLog += stringWebServerResponsePKI + ENDLINE;
                    rkmsBB = "";
                    rc = IDTechPKI.UMFG.EndSecureTask(ref stringWebServerResponsePKI);
                    return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
                }
                // The final reply must carry "9006"; otherwise the full reply and the URL are
                // logged.
                if (stringRespId != "9006")
                {
                    /*** Some type of Error ***/
                    strOutputLog += stringWebServerResponsePKI + ENDLINE;
                    strOutputLog += webURL + ENDLINE;
                    return RETURN_CODE.PKI_SEND_VERIFICATION_RESPONSE_FAILED;
                }
                stringWebServerResponsePKI = stringWebServerResponsePKI.Substring(inTextOffset, stringWebServerResponsePKI.Length - inTextOffset);
                // rkmsBB is taken from characters 14 and 15 of the trimmed reply, so the trimmed
                // text must be at least 16 characters long or Substring throws.
                rkmsBB = stringWebServerResponsePKI.Substring(14, 2);

                // EndSecureTask receives the final reply by reference, and its return code does
                // not affect the success value returned.
                rc = IDTechPKI.UMFG.EndSecureTask(ref stringWebServerResponsePKI);

                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }   
}
