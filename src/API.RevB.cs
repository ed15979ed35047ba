/*
 * Loads a symmetric key into the attached reader through three rounds, each one device command
 * followed by one server exchange. In each round the hex of the device's reply is posted to the
 * key server under a fixed tag: "rkirevb_serial=", then "HashId=", then "lf=". The server's reply
 * must start with that tag, upper-cased, followed by "00". Whatever hex follows that prefix
 * becomes the payload of the next device command. The connection protocol and device type decide
 * which send path is used and which comm flags are set before the first command.
 */
using System;
using System.Linq;
using IDTechSDK;
using System.Web.Services;
using System.Web;
using System.Security.Permissions;

namespace RKIWeb
{
    public partial class API
    {
        /// <summary>
        /// Returns true only when all three device commands succeed and all three server replies
        /// carry their expected prefix. strOutputLog is cleared first and then collects messages.
        /// Every failing branch appends its reason and returns false at once, so later steps never
        /// run after a failure.
        /// </summary>
        private static bool ProcessRKIRevB(bool isTest, bool isQA, string serialnum, string KSID, ref string strOutputLog)
        {
            bool rc = false;
            string postIP = "";
            string response_desc = "";
            strOutputLog = "";
            IDT_DEVICE_Types deviceType = IDT_Device.getDeviceType();
            DEVICE_PROTOCOL_Types defaultProtocol = IDT_Device.getProtocolType();
            bool rkiRollingDevice = false;
            bool rollingDAC = false;
            bool useIDG = false;
            bool newPlacement = false;
            bool printEKSN = false;
            int timeout = 0;
            // Under ITP every command goes through device_sendVivoCommandP2_ext. Other protocols
            // send raw bytes through IDTechComm.sendCommand, and every device except the VP3300
            // gets both rolling flags here.
            if (defaultProtocol == DEVICE_PROTOCOL_Types.ITP)
            {
                rollingDAC = true;
                useIDG = true;
            }
            else
            {
                useIDG = false;
                if (deviceType != IDT_DEVICE_Types.IDT_DEVICE_VP3300)
                {
                    rollingDAC = true;
                    rkiRollingDevice = true;
                    timeout = 0;
                }
            }
            // These cases add to what the protocol block set. For example, a VP3300 on a non-ITP
            // link leaves the block above with both rolling flags false; this case then sets them,
            // plus newPlacement. VP6800 and unlisted devices keep the protocol block's values.
            switch (deviceType)
            {
                case IDT_DEVICE_Types.IDT_DEVICE_VP3300:
                    newPlacement = true;
                    rkiRollingDevice = true;
                    rollingDAC = true;
                    break;
                case IDT_DEVICE_Types.IDT_DEVICE_VP3350:
                    rkiRollingDevice = true;
                    rollingDAC = true;
                    break;
                case IDT_DEVICE_Types.IDT_DEVICE_VP6800:
                    break;
                case IDT_DEVICE_Types.IDT_DEVICE_VP6500:
                    rkiRollingDevice = true;
                    rollingDAC = true;
                    break;
                case IDT_DEVICE_Types.IDT_DEVICE_VP5300:
                    printEKSN = true;
                    rollingDAC = true;
                    rkiRollingDevice = true;
                    timeout = 0;
                    break;
                default:
                    break;
            }
            string strEKSN = "";
            byte[] response_bytes = new byte[1024];
            byte[] cmd_bytes = null;
            // This value is the timeout passed to every vivo command below.
            timeout = 30;
            var device = IDT_Device.getDeviceType();
            RETURN_CODE errReturn;
            IDTechComm comm = Profile.getComm(device, IDT_Device.getConnectionType(), "");
            // These are assigned through the class rather than comm, so they take effect even when
            // getComm returns null.
            IDTechComm.calcNextITP = rkiRollingDevice;
            IDTechComm.calcNextNGA = rollingDAC;
            if (comm != null)
            {
                comm.rkiUpdate = true;
            }
            if (comm != null)
            {
                comm.rkiUpdateSM = false;
            }
            // rkiUpdateSM ends up true only for the VP5300, the one case that sets printEKSN.
            if (printEKSN && comm != null)
            {
                comm.rkiUpdateSM = true;
            }
            // The new instance is not kept, so only what its constructor does has any effect.
            // Common.pause(500) then runs before the first command.
            new RKIUtility.RKI();
            Common.pause(500);
            string cmd = "017F A014000D 002900000300E000E081 08 FFFF";
            // On the vivo path cmd is not used: cmd_bytes is still null here, so only command 00
            // and subcommand 01 are sent. Steps 2 and 3 use subcommands 02 and 03.
            if (useIDG)
            {
                byte command = Common.getByteArray("00")[0];
                byte subCommand = Common.getByteArray("01")[0];
                errReturn = IDT_Device.SharedController.device_sendVivoCommandP2_ext(command, subCommand, cmd_bytes, ref response_bytes, timeout, false, "");
            }
            else
            {
                if (newPlacement)
                {
                    cmd = "017F A014000D 002900000300E000E081 08 FFFF";
                }
                // Common.getByteArray turns the hex text into bytes. The spaces in cmd are part of
                // the string it receives.
                cmd_bytes = Common.getByteArray(cmd);
                errReturn = IDTechComm.sendCommand(cmd_bytes, ref response_bytes, false, "");
            }
            if (errReturn != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                string[] strTmps = new string[5];
                strTmps[0] = "ERROR: statusCode:";
                // The cast keeps the low 16 bits of the code, so the log shows "ERROR:
                // statusCode:0x" followed by four hex digits, a comma, and the SDK's error text.
                strTmps[1] = string.Format("0x{0:X4}", (UInt16)errReturn);
                strTmps[2] = ", ";
                strTmps[3] = IDTechSDK.errorCode.getErrorString(errReturn);
                strTmps[4] = "\r\n";
                response_desc = string.Concat(strTmps);
                strOutputLog += response_desc + "\r\n";
                return false;
            }
            // The response buffer, as it comes back through ref, is converted to upper-case hex
            // and posted as the device's data.
            strEKSN = Common.getHexStringFromBytes(response_bytes).ToUpper();
            string strTestLive = "";
            response_desc = "";
            string strNum = "rkirevb_serial=";
            strTestLive = strNum + serialnum + strEKSN;
            // The request is tag, serial number, then device hex; KSID is appended only when it is
            // non-empty.
            if (!string.IsNullOrEmpty(KSID))
            {
                strTestLive = strNum + serialnum + strEKSN + KSID;
            }
            // isQA selects the server routine. Both routines set rc and fill postIP and
            // response_desc through ref.
            if (isQA)
            {
                rc = ProcessSymmetricRKIQA(isTest, strTestLive, ref postIP, ref response_desc);
            }
            else
            {
                rc = ProcessSymmetricRKI(isTest, strTestLive, ref postIP, ref response_desc);
            }
            // The address of the first exchange goes before any text already in the log.
            strOutputLog = "INFO: " + postIP + "\r\n" + strOutputLog + "\r\n";
            // A failed or empty exchange ends the run, and the logged reply may be blank.
            if ((rc == false) || (string.IsNullOrEmpty(response_desc)))
            {
                strOutputLog += response_desc + "\r\n";
                return false;
            }
            // The upper-cased server reply must start with the upper-cased request prefix plus
            // "00". "rkirevb_serial=" is 15 characters, so 15 + 2 = 17. Substring throws if the
            // reply is shorter than 17 characters, which the empty check above does not cover.
            string replyPrefix = response_desc.Substring(0, 17);
            if (replyPrefix != (strNum.ToUpper() + "00"))
            {
                strOutputLog += response_desc + "\r\n";
                return false;
            }

            strOutputLog += "Begin step 2.\r\n";

            cmd = "FF0C0007FF00010C053344";
            // The payload is the reply after its 17-character prefix. ITP sends it alone; other
            // protocols put a fixed header in front, FF0E0004488002BC when newPlacement is set,
            // and convert the combined hex to bytes.
            if (defaultProtocol == DEVICE_PROTOCOL_Types.ITP)
            {
                string strTempString = response_desc.Substring(17, response_desc.Length - 17);
                cmd_bytes = Common.getByteArray(strTempString);
                byte command = Common.getByteArray("00")[0];
                byte subCommand = Common.getByteArray("02")[0];
                errReturn = IDT_Device.SharedController.device_sendVivoCommandP2_ext(command, subCommand, cmd_bytes, ref response_bytes, timeout, false, "");
            }
            else
            {
                if (newPlacement)
                {
                    cmd = "FF0E0004488002BC";
                }
                string strsubString = cmd + response_desc.Substring(17, response_desc.Length - 17);
                cmd_bytes = Common.getByteArray(strsubString);
                errReturn = IDTechComm.sendCommand(cmd_bytes, ref response_bytes, false, "");
            }
            if (errReturn != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                string[] strTmps = new string[5];
                strTmps[0] = "ERROR: statusCode:";
                strTmps[1] = string.Format("0x{0:X4}", (UInt16)errReturn);
                strTmps[2] = ", ";
                strTmps[3] = IDTechSDK.errorCode.getErrorString(errReturn);
                strTmps[4] = "\r\n";
                response_desc = string.Concat(strTmps);
                strOutputLog += response_desc + "\r\n";
                return false;
            }

            strEKSN = Common.getHexStringFromBytes(response_bytes).ToUpper();
            response_desc = "";
            // The round-two request uses the same layout, tag then serial then device hex, but
            // without KSID.
            strNum = "HashId=";
            strTestLive = strNum + serialnum + strEKSN;
            if (isQA)
            {
                rc = ProcessSymmetricRKIQA(isTest, strTestLive, ref postIP, ref response_desc);
            }
            else
            {
                rc = ProcessSymmetricRKI(isTest, strTestLive, ref postIP, ref response_desc);
            }
            Common.pause(500);
            if ((rc == false) || (string.IsNullOrEmpty(response_desc)))
            {
                strOutputLog += response_desc + "\r\n";
                return false;
            }

            // "HashId=" is 7 characters, so the expected prefix "HASHID=00" is 9 characters long.
            // On a mismatch the log gets a fixed message rather than the reply.
            replyPrefix = response_desc.Substring(0, 9);
            if (replyPrefix != (strNum.ToUpper() + "00"))
            {
                strOutputLog += "ERROR: unexpected ksid.\r\n";
                return false;
            }
            strOutputLog += "Begin step 3.\r\n";
            cmd = "FF0E000701010010000E58";
            // Round three sends the reply after its 9-character prefix, again bare under ITP and
            // with a header in front otherwise.
            if (defaultProtocol == DEVICE_PROTOCOL_Types.ITP)
            {
                string strTempString = response_desc.Substring(9, response_desc.Length - 9);
                cmd_bytes = Common.getByteArray(strTempString);
                byte command = Common.getByteArray("00")[0];
                byte subCommand = Common.getByteArray("03")[0];
                errReturn = IDT_Device.SharedController.device_sendVivoCommandP2_ext(command, subCommand, cmd_bytes, ref response_bytes, timeout, false, "");
            }
            else
            {
                if (newPlacement)
                {
                    cmd = "017F A014000D 002900000300E000E081 08 FFFF";
                }
                string strTempString = cmd + response_desc.Substring(9, response_desc.Length - 9);
                cmd_bytes = Common.getByteArray(strTempString);
                // This sendCommand overload takes an extra argument, 10, that the earlier raw
                // sends do not pass.
                errReturn = IDTechComm.sendCommand(cmd_bytes, ref response_bytes, false, 10, "");
            }

            // The pause comes before the result check, so it runs whether or not the send
            // succeeded.
            Common.pause(500);
            if (errReturn != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                string[] strTmps = new string[5];
                strTmps[0] = "ERROR: statusCode:";
                strTmps[1] = string.Format("0x{0:X4}", (UInt16)errReturn);
                strTmps[2] = ", ";
                strTmps[3] = IDTechSDK.errorCode.getErrorString(errReturn);
                strTmps[4] = "\r\n";
                response_desc = string.Concat(strTmps);
                strOutputLog += response_desc + "\r\n";
                return false;
            }

            strEKSN = Common.getHexStringFromBytes(response_bytes).ToUpper();
            strOutputLog += "INFO: Load final data sent.\r\n";
            response_desc = "";
            // "lf=" plus "00" gives the 5-character prefix "LF=00".
            strNum = "lf=";
            strTestLive = strNum + serialnum + strEKSN;
            if (isQA)
            {
                rc = ProcessSymmetricRKIQA(isTest, strTestLive, ref postIP, ref response_desc);
            }
            else
            {
                rc = ProcessSymmetricRKI(isTest, strTestLive, ref postIP, ref response_desc);
            }
            if ((rc == false) || (string.IsNullOrEmpty(response_desc)))
            {
                strOutputLog += response_desc + "\r\n";
                return false;
            }
            replyPrefix = response_desc.Substring(0, 5);
            if (replyPrefix != (strNum.ToUpper() + "00"))
            {
                // On a mismatch only the text after the 5-character prefix is logged.
                strOutputLog += response_desc.Substring(5, response_desc.Length - 5) + "\r\n";
                return false;
            }
            // When this line is reached, rc is true from the last exchange, so the method reports
            // success.
            strOutputLog += "SUCCESS: SRED Symmetric Key loaded.\r\n";
            strOutputLog += "* * * SymmetricRKI: PASS * * *\r\n";
            return rc;
        }
    }
}
