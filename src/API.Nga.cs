/*
 * Runs a multi-step key-loading exchange that moves data back and forth between a web service and
 * the attached device. First it asks the service (CGN) for a 32-character key value and a device
 * command. It sends that command to the device, builds a string key command from the key value and
 * sends that too, then reports the device's reply to the service (CGN3). The service's answer
 * supplies a second key value and command for a verification round on the device, and that result
 * goes back to the service as CGN3R. Each stage appends a step marker or error text to
 * strOutputLog and returns its own RETURN_CODE on failure, so the caller can tell where the
 * exchange stopped.
 */
using System;

using RKIUtility;
using IDTechSDK;


namespace RKIWeb { 
    public partial class API {

        /// <summary>
        /// isTest and isMfg are only passed through to SendToWebAPI. rkmsBB and strOutputLog are
        /// cleared at the start, and rkmsBB is filled only when RETURN_CODE_OK_NGA_ALL_COMPLETED is
        /// returned.
        /// </summary>
        private static RETURN_CODE ProcessRKI_NGA(bool isTest,  bool isMfg,  string serialnum,  string stringCSK, ref string rkmsBB,ref string strOutputLog)
        {
            RKI Rki = new RKI();
            RETURN_CODE retCode;
            // The function ID is used when building the string key and verification commands. A
            // different ID replaces it when the device type is IDT_DEVICE_SPECTRUM_PRO.
            string strFunctionID = "_VAk5PuS0uT-OSVvzvcIlWPFw5Fy4KAOt_ocVfVJGec";
            bool bNeedAsByte = false;
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                strFunctionID = "hsk5OE70MZzuhmLh_ohkX3CjZqhs_TpybCOzC1u7JJs";
                bNeedAsByte = false;
            }

            string strSend;
            string strWSReturnValue = "";
            string strResponse = "";
            byte[]  ucRSend;
            byte[] ucReturn = new byte[MAX_REQUEST_LENGTH];
            rkmsBB = "";
            strOutputLog = "";

            // The request is the prefix, the serial and the CSK text joined with no separator,
            // e.g. serial "ABC" and CSK "01" give "CGN~ABC01".
            strSend = "CGN~" + serialnum + stringCSK;
            if (!SendToWebAPI(isTest, isMfg, strSend, ref strWSReturnValue) || strWSReturnValue.Length < 4)
            {
                strOutputLog = strOutputLog + strWSReturnValue;
                return RETURN_CODE.RETURN_CODE_KEYREGEN__WS_CONNECT_FAIL;
            }

            // A passing reply starts with "PASS" followed by one separator character, so its
            // payload begins at index 5.
            if (strWSReturnValue.Substring(0, 4) != "PASS")
            {
                strOutputLog = strOutputLog + strWSReturnValue.Substring(5, strWSReturnValue.Length - 5) + " [COMPLETED]";
                strOutputLog = strOutputLog + "[Step 1 - CGN] ";
                return RETURN_CODE.RETURN_CODE_KEYREGEN__SERVER_SEND_FAIL;
            }
            strOutputLog = strOutputLog + "[Step 1 - CGN] ";
            strWSReturnValue = strWSReturnValue.Substring(5, strWSReturnValue.Length - 5);

            // The payload skips two characters, takes a 32-character key value from index 2 to 33,
            // and treats the rest as the hex device command. For example, a 100-character payload
            // leaves 66 hex characters, which is a 33-byte command.
            string stringKeyValue = strWSReturnValue.Substring(2, 32);
            string deviceCommand = strWSReturnValue.Substring(34, strWSReturnValue.Length - 34);
            byte[] deviceCommandBytes = Common.getByteArray(deviceCommand);

            int iExtendedResponseLength = 0;
            if (bNeedAsByte)
            {
                iExtendedResponseLength = 1;
            }

            // A command shorter than CGN_xml_inc_length bytes is treated as a malformed service
            // response and is never sent to the device.
            if (deviceCommandBytes.Length < CGN_xml_inc_length)
            {
                retCode = RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_CGN_RESPONSE;
            }
            else
            {
                deviceCommand = Common.getHexStringFromBytes(deviceCommandBytes);
                deviceCommand = deviceCommand.ToUpper();

                retCode = IDTechSDK.IDTechComm.sendCommand(deviceCommandBytes, ref ucReturn, false, iExtendedResponseLength, "");
                if (retCode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                {
                    // SDK success alone is not enough. A reply of at least two bytes must start
                    // with 44. A 4 to 6 byte reply starting with 47 carries a device status in
                    // bytes 1 and 2, high byte first, so {47, 0x12, 0x34, 0} yields code 0x1234.
                    // Any other reply becomes CGN_CMD_ERROR.
                    if (ucReturn.Length < 2 || ucReturn[0] != 44)
                    {
                        if ((ucReturn.Length == 4 || ucReturn.Length == 5 || ucReturn.Length == 6) && ucReturn[0] == 47)
                        {
                            retCode = (RETURN_CODE)((ucReturn[1] << 8) + ucReturn[2]);
                        }
                        else
                        {
                            retCode = RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_CGN_CMD_ERROR;
                        }
                    }
                }
            }

            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                // The specific code is only logged, as four lowercase hex digits such as 0x0a1b.
                // The caller always receives SEND_CGN_CMD for this step.
                strOutputLog = strOutputLog + "error CGN >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [FAILED]";
                return RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_SEND_CGN_CMD;
            }

            strResponse = "";
            // Rki writes the string key command into strResponse as hex text, which is converted
            // to bytes before sending.
            if (!Rki.cmdStringKeyRequestWithFunctionID(stringKeyValue, strFunctionID, ref strResponse))
            {
                strOutputLog = strOutputLog + "generate string key failed >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [FAILED]";
                return RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_GENERATE_KEY;
            }

            byte[] stringKeyCommand = Common.getByteArray(strResponse);
            int responseLength = CGN_xml_inc_length;
            if (bNeedAsByte)
            {
                responseLength = CGN_xml_inc_length + 1;
            }

            retCode = IDTechSDK.IDTechComm.sendCommand(stringKeyCommand, ref ucReturn, false, responseLength, "");
            string strReturnHex = Common.getHexStringFromBytes(ucReturn);
            // On SDK failure the first log entry shows the SDK code. If the reply is 4 to 6 bytes
            // and starts with 47, the device status from bytes 1 and 2 replaces it, and a second
            // entry logs the resulting code.
            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "error CGN-STRINGKEY >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [COMPLETED]";

                if (ucReturn.Length < 2 || ucReturn[0] != 44)
                {
                    if (ucReturn.Length == 4 || ucReturn.Length == 5 || ucReturn.Length == 6)
                    {
                        if (ucReturn[0] == 47)
                        {
                            retCode = (RETURN_CODE)((ucReturn[1] << 8) + ucReturn[2]);
                        }
                    }

                    strOutputLog = strOutputLog + "error CGN-STRINGKEY >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [COMPLETED]";
                }
            }

            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "error send CGN-STRINGKEY " + String.Format("0x{0:x4}", (ushort)retCode) + " [FAILED]";
                return RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_SEND_STRING_KEY_CMD;
            }
            // The device's reply, as uppercase hex, becomes the payload of the CGN3 request.
            strResponse = Common.getHexStringFromBytes(ucReturn).ToUpper();
            strOutputLog = strOutputLog + "[Step 2 - CGN-STRINGKEY] ";

            strSend = "CGN3~" + serialnum + strResponse;
            if (!SendToWebAPI(isTest, isMfg, strSend, ref strWSReturnValue) || strWSReturnValue.Length < 4)
            {
                strOutputLog = strOutputLog + strWSReturnValue;
                return RETURN_CODE.RETURN_CODE_KEYREGEN__WS_CONNECT_FAIL;
            }

            // Unlike step 1, the whole reply including its prefix is logged on failure.
            if (strWSReturnValue.Substring(0, 4) != "PASS")
            {
                strOutputLog = strOutputLog + strWSReturnValue + " [COMPLETED]";
                strOutputLog = strOutputLog + "[Step 3 - CGN3] ";
                return RETURN_CODE.RETURN_CODE_KEYREGEN__STRING_KEY_VERIFY_FAIL;
            }
            strOutputLog = strOutputLog + "[Step 3 - CGN3] ";
            strWSReturnValue = strWSReturnValue.Substring(5, strWSReturnValue.Length - 5);


            // The second service reply uses the same layout as the first: a new key value and a
            // new device command.
            stringKeyValue = strWSReturnValue.Substring(2, 32);
            deviceCommand = strWSReturnValue.Substring(34, strWSReturnValue.Length - 34);

            bool bOfflineForMFG = false;
            ucRSend = null;
            responseLength = CGN_xml_inc_length;
            // The device type picks the transport. The shared controller takes the command as a
            // hex string, while other devices get bytes through sendCommand with a response length
            // one larger.
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                IDT_SpectrumPro sharedController = IDT_SpectrumPro.SharedController;
                retCode = sharedController.device_sendDataCommand_ext(deviceCommand, false, ref ucRSend, responseLength, false);
            }
            else
            {
                responseLength = CGN_xml_inc_length + 1;
                byte[] data = Common.getByteArray(deviceCommand);
                retCode = IDTechSDK.IDTechComm.sendCommand(data, ref ucRSend, false, responseLength, "");
            }

            responseLength = CGN_xml_inc_length + 1;
            if (retCode == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                bOfflineForMFG = false;

                // To continue, the reply must be non-empty and hold 0xB0 at
                // CGN_xml_key_length_offset. An empty reply, or any other byte there, ends the
                // method with the prompt-to-go-online code after logging step 4.
                if (ucRSend.Length != 0)
                {
                    if (ucRSend[CGN_xml_key_length_offset] == 0xB0)
                    {
                        string keyLength = ucRSend[CGN_xml_key_length_offset + 1].ToString("x6");
                        if ("813780" + keyLength == "813782")
                        {
                            bOfflineForMFG = false;
                        }
                        bOfflineForMFG = true;
                    }
                }
                if (!bOfflineForMFG)
                {
                    strOutputLog = strOutputLog + "[Step 4 - CGN-STRINGKEY-VERIFY] ";
                    return RETURN_CODE.RETURN_CODE_KEYREGEN_OK_PROMPT_TO_GO_ONLINE_FOR_MFG;
                }
            }

            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "error send CGN-STRINGKEY-VERIFY >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [FAILED]";
                return RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_SEND_STRING_KEY_VERIFY_CMD;
            }

            strOutputLog = strOutputLog + "[Step 4 - CGN-STRINGKEY-VERIFY] ";
            strResponse = Common.getHexStringFromBytes(ucRSend);
            strResponse = strResponse.ToUpper();
            strResponse = "";

            bool bOK;
            // The verification command is built without a function ID for the
            // IDT_DEVICE_SPECTRUM_PRO type and with strFunctionID for other devices.
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                bOK = Rki.cmdStringKeyVerification(stringKeyValue, ref strResponse);
            }
            else
            {
                responseLength = CGN_xml_inc_length;
                bOK = Rki.cmdStringKeyVerificationFunctionID(stringKeyValue, strFunctionID, ref strResponse);
            }

            if (!bOK)
            {
                strOutputLog = strOutputLog + "prepare string key verify failed >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [FAILED]";
                return RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_PREPARE_STRING_KEY_VERIFY;
            }

            responseLength = CGN_xml_inc_length;
            // The same transport split as the previous device send applies to the verification
            // command.
            if (IDT_Device.getDeviceType() == IDT_DEVICE_Types.IDT_DEVICE_SPECTRUM_PRO)
            {
                IDT_SpectrumPro sharedController = IDT_SpectrumPro.SharedController;
                retCode = sharedController.device_sendDataCommand_ext(strResponse, false, ref ucRSend, responseLength, false);
            }
            else
            {
                responseLength = CGN_xml_inc_length + 1;
                byte[] data = Common.getByteArray(strResponse);
                retCode = IDTechSDK.IDTechComm.sendCommand(data, ref ucRSend, false, responseLength, "");
            }

            if (retCode != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = strOutputLog + "error CGN-STRINGKEY-VERIFY >> " + String.Format("0x{0:x4}", (ushort)retCode) + " [FAILED]";
                return RETURN_CODE.RETURN_CODE_KEYREGEN_ERROR_SEND_STRING_KEY_VERIFY_RESPONSE;
            }

            strOutputLog = strOutputLog + "[Step 5 - CGN-STRINGKEY-VERIFY-RESPONSE] ";

            // The device's verification reply, as uppercase hex, is appended to the serial for the
            // final request.
            strSend = "CGN3R~" + serialnum + Common.getHexStringFromBytes(ucRSend).ToUpper();
            bOK = SendToWebAPI(isTest, isMfg, strSend, ref strWSReturnValue);

            // The PASS prefix is checked before the send result. A non-PASS reply therefore
            // returns the TR34 send-fail code even when SendToWebAPI itself reported failure.
            if (strWSReturnValue.Substring(0, 4) != "PASS")
            {
                strOutputLog = strOutputLog + strWSReturnValue + " [COMPLETED]";
                strOutputLog = strOutputLog + "[Step 6 - CGN-TR34-REQUEST] ";
                return RETURN_CODE.RETURN_CODE_KEYREGEN__SERVER_SEND_TR34_KEY_FAIL;
            }

            if (!bOK)
            {
                strOutputLog = strOutputLog + strWSReturnValue;
                return RETURN_CODE.RETURN_CODE_KEYREGEN__WS_TR34_REQ_FAIL;
            }

            strWSReturnValue = strWSReturnValue.Substring(5, strWSReturnValue.Length - 5);
            // rkmsBB takes the same slice as the earlier key values: 32 characters starting at
            // index 2 of the payload.
            rkmsBB = strWSReturnValue.Substring(2, 32);
            return RETURN_CODE.RETURN_CODE_OK_NGA_ALL_COMPLETED;

        }



    }
}
