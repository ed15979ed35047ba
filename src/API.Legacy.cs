/*
 * Runs one legacy remote key injection exchange between the connected reader and a web service. It
 * reads the device type and protocol from the SDK, then sets framing flags, a timeout and the
 * command path for that device. It asks the device for its key request and forwards it, with the
 * serial number, through SendToWebLegacyRKI. It then checks the server reply and sends the key
 * payload to the device, and finally reports the device's answer back to the server. Progress and
 * errors are appended to strOutputLog, and the bool result reports success.
 */
using System;
using IDTechSDK;

namespace RKIWeb
{
    public partial class API
    {
        public static bool ProcessRKI_Legacy(bool isTest, string serialnum, ref string strOutputLog)
        {
            bool retValue = false;
            try
            {
                // The device type can be overridden below, but the later calls at Profile.getComm
                // query the SDK again and get the reported type.
                IDTechSDK.IDT_DEVICE_Types deviceType = IDTechSDK.IDT_Device.getDeviceType();
                IDTechSDK.DEVICE_PROTOCOL_Types devProtocol = IDTechSDK.IDT_Device.getProtocolType();

                string inputLine = "";
                strOutputLog += "\r\n";
                strOutputLog += "-------------RKI-------------------\r\n";
                string receivedRKI = "";
                string sendRKI = "";
                byte[] bin = new byte[256];
                byte[] recvData = new byte[2048];
                bool calcNextNGA = false;
                bool calcNextITP = false;
                int timeoutMS = 60000;
                bool useRawCommands = false;
                bool sendSREDCommand = false;
                bool IDG_Cmd = false;

                // A VP3300 HID protocol makes the device count as Augusta, so the next branch sets
                // the NGA calculation flag and the fifteen minute timeout for it.
                if (devProtocol == IDTechSDK.DEVICE_PROTOCOL_Types.DPT_VP3300HID)
                {
                    deviceType = IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA;
                    calcNextNGA = true;
                }

                if (deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA
                    || deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_AUGUSTA_SCIDEVICE
                    )
                {
                    calcNextNGA = true;
                    calcNextITP = false;
                    timeoutMS = 60*1000*15;

                }
                else if (
                    deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3300
                    || deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3350
                   
                    )
                
                {
                    calcNextNGA = false;
                    calcNextITP = true;
                    timeoutMS = 60000;
                }
                else
                {
                    // Devices outside the Augusta and VP3300/VP3350 groups get their flags here.
                    // BT_IDG is the only case that sets sendSREDCommand, and so the only one that
                    // later sets rkiUpdateSM. Types not listed in any case keep the defaults set
                    // above: data commands, no raw commands, and both calculation flags false.
                    switch (deviceType)
                    {
                        case IDTechSDK.IDT_DEVICE_Types.BT_IDG:
                            useRawCommands = true;
                            sendSREDCommand = true;
                            IDG_Cmd = true;
                            calcNextNGA = false;
                            break;
                        case IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_KB:
                        calcNextITP = true;
                        calcNextNGA = false;
                        break;
                        case IDTechSDK.IDT_DEVICE_Types.BT_KB:
                            useRawCommands = true;
                            calcNextITP = true;
                            calcNextNGA = false;
                            break;
                        case IDTechSDK.IDT_DEVICE_Types.BT_VIVOPAY_5200:
                            timeoutMS = 120000;
                            calcNextITP = true;
                            calcNextNGA = false;
                            break;
                        default:
                            if (deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3300HID)
                            {
                                timeoutMS = 60000;
                                calcNextITP = false;
                                calcNextNGA = true;
                                useRawCommands = true;
                                sendSREDCommand = false;
                                break;
                            }
                            else if (deviceType == IDTechSDK.IDT_DEVICE_Types.BT_VIVOPAY_8200)
                            {
                                calcNextNGA = false;
                                calcNextITP = true;
                                useRawCommands = false;
                                sendSREDCommand = false;
                            }
                            break;
                    }
                }
                // The comm object from Profile.getComm receives the RKI update flags. calcNextITP
                // and calcNextNGA are static on IDTechComm, so every later sendCommand in this
                // process sees the values set here.
                IDTechSDK.IDT_DEVICE_Types type = IDTechSDK.IDT_Device.getDeviceType();
                IDTechSDK.DEVICE_INTERFACE_Types iface = IDTechSDK.IDT_Device.getConnectionType();
                IDTechSDK.IDTechComm idtc = IDTechSDK.Profile.getComm(type, iface, "");
                IDTechSDK.IDTechComm.calcNextITP = calcNextITP;
                IDTechSDK.IDTechComm.calcNextNGA = calcNextNGA;
                // Both update flags are cleared first, so a value left over from an earlier run
                // does not carry into this exchange.
                if (idtc != null)
                {
                    idtc.rkiUpdate = false;
                }

                if (idtc != null)
                {
                    idtc.rkiUpdateSM = false;
                }

                if (IDG_Cmd && idtc != null)
                {
                    idtc.rkiUpdateSM = true;
                }


                var RKI = new RKIUtility.RKI();

                // rt starts as NO_RESPONSE, so a path that leaves it unchanged still reports an
                // error at the rt check.
                RETURN_CODE rt = RETURN_CODE.RETURN_CODE_NO_RESPONSE;

                // A 200 ms pause comes before the first request to the device.
                Common.pause(200);

                inputLine = "D3";
                recvData = new byte[256];
                // Whatever timeout the device branches chose, the request step uses 30 seconds, or
                // 55 seconds on the SRED path.
                timeoutMS = 30000;

               

                if (sendSREDCommand)
                {
                    timeoutMS = 55000;
                    bin = null;
                    // The SRED path sends Vivo command BD with sub-command 23 and no data; the
                    // device's key request comes back in recvData.
                    rt = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("BD")[0], Common.getByteArray("23")[0], bin, ref recvData, timeoutMS, false, "");
                }
                else if (useRawCommands)
                {
                    sendRKI = "-z -i ";
                    inputLine = "-z -i 11.11.15.1E.D0.C2.41.0A.16.01.DF.76.E1.51.E4.09 ANDAE0DFC1E050F21081B242E2819EE37E6";

                    // The raw path converts the fixed command string to bytes with
                    // Common.getByteArray and sends it through IDTechComm.sendCommand.
                    bin = Common.getByteArray(inputLine);

                    rt = IDTechSDK.IDTechComm.sendCommand(bin, ref recvData, calcNextNGA, "");
                }
                else
                {//Augusta
                    // inputLine holds the request command "D3" here; it goes as a data command,
                    // with recvData sized at 256 bytes.
                    rt = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(inputLine, calcNextNGA, ref recvData, timeoutMS, false, "");
                }


                if (recvData != null && recvData.Length != 0)
                {

                    // A reply whose first byte is 0x7F is a status reply, not a key request. A
                    // single byte is logged as an invalid parameter.
                    if (recvData[0] == 0x7f)
                    {
                        if (recvData.Length == 1)
                        {
                            strOutputLog += "\r\nInvalid Parameter";
                            return retValue;
                        }
                        else if (recvData.Length == 2)
                        {
                            // The status word is built as first byte * 0x100 + second byte. For
                            // 0x7F, 0x10 that gives 0x7F10.
                            Int16 ack = (Int16)(recvData[0] * 0x100 + recvData[1]);
                            // The status word is cast to RETURN_CODE to look up its error text.
                            strOutputLog += "\r\n\r\nack: " + string.Format("0x{0:X4}", (UInt16)ack) + " : " + IDTechSDK.errorCode.getErrorString((RETURN_CODE)ack) + "\r\n";
                            // A two byte status reply is logged and reported as a failure without
                            // contacting the server.
                            return retValue;
                        }

                    }
                }

                // A nonzero SDK return code ends the exchange here and is logged with its four
                // digit hex value and its text.
                if (rt != 0)
                {
                    strOutputLog += "\r\nResult = " + string.Format("0x{0:X4}", (UInt16)rt) + " : " + IDTechSDK.errorCode.getErrorString(rt) + "\r\n";
                    return retValue;
                }

                // The reply is turned into uppercase hex, two characters per byte. A reply of 8
                // bytes or fewer gives 16 characters or fewer; it is logged as it was received and
                // the server is not contacted.
                receivedRKI = Common.getHexStringFromBytes(recvData).ToUpper();
                int lenRKI = receivedRKI.Length;
                if (lenRKI <= 16)
                {
                    strOutputLog += "\r\nActual Response : " + receivedRKI;
                    return retValue;
                }

                sendRKI = "";
                // The server request is "83", then the serial number, then the device's hex
                // request, and receivedRKI is cleared so it can take the server reply.
                sendRKI = "83" + serialnum + receivedRKI;
                receivedRKI = "";
                retValue = SendToWebLegacyRKI( isTest, sendRKI, ref receivedRKI);
                // When the web call fails, the reply text it filled in is logged as the reason.
                if (false == retValue)
                {
                    strOutputLog += "\r\n" + receivedRKI;
                    return retValue;
                }
                else
                {
                    // This throws if the reply is shorter than 5 characters; the outer catch logs
                    // the exception and the method returns false.
                    string first5 = receivedRKI.Substring(0,5);
                    // A server reply counts as valid only when it begins with "83050".
                    if (first5 != "83050")
                    {
                        strOutputLog += "\r\nReceived invalid RKI: " + receivedRKI;
                        return false;
                    }
                    else
                    {
                        strOutputLog += "\r\nReceived valid RKI... send to device";
                    }
                    //use the received RKI  (remove first 5 chars which is a valid response from server)
                    inputLine = receivedRKI.Substring(5, receivedRKI.Length - 6).ToUpper();
                    timeoutMS = 30000;
                    IDTechSDK.IDTechComm.calcNextITP = calcNextITP;
                    sendRKI = "D1";
                    bin = Common.getByteArray(inputLine);

                    // The SRED path sends BD with sub-command 33 and the payload. It passes a 60
                    // second timeout directly instead of timeoutMS.
                    if (sendSREDCommand)
                    {
                        timeoutMS = 55000;
                        rt = IDTechSDK.IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("BD")[0], Common.getByteArray("33")[0], bin, ref recvData, 60000, false, "");

                    }
                    else if (useRawCommands || deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3350HID)
                    {
                        rt = IDTechSDK.IDTechComm.sendCommand(bin, ref recvData, calcNextNGA, "");
                    }
                    else
                    {
                        // The data command path puts "D1" in front of the hex payload.
                        rt = IDTechSDK.IDT_Device.SharedController.device_sendDataCommand_ext(sendRKI + inputLine, calcNextNGA, ref recvData, timeoutMS, false, "");
                    }

                    receivedRKI = Common.getHexStringFromBytes(recvData);
                    receivedRKI = receivedRKI.ToUpper();

                    // Here a two byte 0x7F status reply is logged and the method returns true. For
                    // VP3350HID a three byte reply is handled the same way, using its first two
                    // bytes.
                    if (recvData != null && recvData.Length != 0 && recvData[0] == 0x7f)
                    {
                        if (recvData.Length == 1)
                        {
                            strOutputLog += "\r\nInvalid Parameter";
                            return false;
                        }
                        else if (recvData.Length == 2)
                        {
                            Int16 ack = (Int16)(recvData[0] * 0x100 + recvData[1]);
                            strOutputLog += "\r\n\r\nack: " + string.Format("0x{0:X4}", (UInt16)ack) + " : " + IDTechSDK.errorCode.getErrorString((RETURN_CODE)ack) + "\r\n";
                            return true;
                        }
                        else if (deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3350HID && recvData.Length == 3)
                        {
                            Int16 ack = (Int16)(recvData[0] * 0x100 + recvData[1]);
                            strOutputLog += "\r\n\r\nack: " + string.Format("0x{0:X4}", (UInt16)ack) + " : " + IDTechSDK.errorCode.getErrorString((RETURN_CODE)ack) + "\r\n";
                            return true;
                        }
                    }

                    // A nonzero return code is logged with the device's reply. For VP3350HID the
                    // method returns true at that point; other devices go on to the report step.
                    if (rt != 0)
                    {
                        strOutputLog += "\r\nResult = 0x" + ((UInt16)rt).ToString("X4") + " in applying rki response : " + IDTechSDK.errorCode.getErrorString(rt);
                        strOutputLog += "\r\nAs Rec'd : " + receivedRKI + "\r\n";
                        if (deviceType == IDTechSDK.IDT_DEVICE_Types.IDT_DEVICE_VP3350HID)
                        {
                            return true;
                        }
                    }

                    strOutputLog += "\r\nSetting Default RKI";
                    sendRKI = "";
                    // The device's hex reply is reported to the server with the same "83" plus
                    // serial number prefix. sendRKI, cleared above, takes the server's answer.
                    inputLine = "83" + serialnum + receivedRKI;
                    strOutputLog += "\r\n";
                    strOutputLog += inputLine + "\r\n";
                    // Exceptions from this report are swallowed, and its result, stored in
                    // retValue, does not change the return value of true.
                    try
                    {
                        retValue = SendToWebLegacyRKI(isTest, inputLine, ref sendRKI);
                    }
                    catch (Exception)
                    {}


                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised anywhere earlier, such as a Substring on a short server reply,
                // are logged by message, and the method returns false.
                strOutputLog += "Exception: " + ex.Message;
            }
            return false;
        }
    }
}
