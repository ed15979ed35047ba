/*
 * Runs remote key injection for a reader as three web API round trips, each followed by device
 * work, and returns a RETURN_CODE defined here in RKIWeb.NGA. Each web reply must carry status
 * "0000" at characters 9-12 before its payload is trimmed and cut by fixed offsets. The payload
 * then either becomes a command for the reader or supplies the KSN for the next command. Each
 * reader reply is hex-encoded and sent back after the serial number. strOutputLog collects a text
 * trace, and the first failing step returns at once.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using IDTechSDK;
namespace RKIWeb.NGA
{
	/// <summary>
	/// Values outside 113-128 are not used; success and failure results share this one numbering.
	/// </summary>
	public enum RETURN_CODE
	{
		RETURN_CODE_DO_SUCCESS_COMM_TIMEOUT = 113,
		RETURN_CODE_DO_SUCCESS_COMM_ERROR = 115,

        RETURN_CODE_PROCESSING_ERROR = 120,
        RETURN_CODE_XML_NO_RESPONSE = 121,
		RETURN_CODE_COMM_CREDENTIAL_NOT_FOUND = 122,
		RETURN_CODE_COMM_BAD_CREDENTIAL = 123,
		RETURN_CODE_UNKNOWN_ERROR = 124,
		RETURN_CODE_INVALID_REQUEST = 125,
		RETURN_CODE_RESOURCE_UNAVAILABLE = 126,
		RETURN_CODE_CHALLENGE_MISMATCH = 127,
        RETURN_CODE_REQUEST_NOT_COMPLETE_NGA = 128
	};
}
namespace RKIWeb
{
    using RETURN_CODE = RKIWeb.NGA.RETURN_CODE;

    public partial class API
    {
        #region NGA RKI
        /// <summary>
        /// Only reaching the end returns RETURN_CODE_DO_SUCCESS_COMM_TIMEOUT (113); every early
        /// return is 120, 121 or 126, with rkmsBB left empty.
        /// </summary>
        static private RETURN_CODE ProcessRKI_NGA2(Boolean isTest, Boolean isMfg, String serialnum, String stringCSK, String stringCEK, out String rkmsBB, out String strOutputLog) // new RKI format and webservice
        {
            new RKIUtility.RKI();
            string keyName = "";
            IDTechSDK.RETURN_CODE rt;
            rkmsBB = "";
            strOutputLog = "";
            string rsptxt = "", fileData = "", KSN = "", tmpReqChallenge2 = "";
            // The serial number and CSK are joined with no separator, so serial "ABC", CSK "12"
            // and CEK "FF" give "KSN=ABC12&BLOCK=FF".
            string[] items = new string[] { "KSN=", serialnum, stringCSK, "&BLOCK=", stringCEK };
            string onlyKSN = String.Concat(items);
            strOutputLog += "ONLY KSN CMD SENT TO SEE IF THE RKMS SERVERS HAS THE KEYS WITH THIS KSN:   " + stringCSK + "\r\n";
            strOutputLog += "KEY EXCHANGE BLOCK SENT TO THE WEB API:   " + stringCEK + "\r\n";
            byte[] CMD = new byte[512];

            bool succeeded = SendToWebAPI(isTest, isMfg, onlyKSN, ref rsptxt);
            // A failed call, or a reply too short to hold the status at characters 9-12, gives
            // RETURN_CODE_RESOURCE_UNAVAILABLE before the status is read. The same holds at each
            // round trip.
            if (!succeeded || rsptxt.Length < 13)
            {
                strOutputLog += rsptxt;
                return RETURN_CODE.RETURN_CODE_RESOURCE_UNAVAILABLE;
            }
            if (rsptxt.Substring(9, 4) != "0000")
            {
                strOutputLog += rsptxt;
                return RETURN_CODE.RETURN_CODE_XML_NO_RESPONSE;
            }
            // first send the key certification request to the device
            strOutputLog += "\r\nGOT NO KEY DATA RESPONSE YET, NEED TO PROCCESS THE KEY CERTICATION REQUEST\r\n";
            // Takes characters 13 to Length-2, dropping the last one; a 100-character reply keeps
            // indices 13-98.
            rsptxt = rsptxt.Substring(13, rsptxt.Length - 14);
            // The trimmed text needs at least 54 characters, or Substring throws
            // ArgumentOutOfRangeException. Characters 15-34 are the KSN, and everything from 54 on
            // is the hex command for the reader.
            KSN = rsptxt.Substring(15, 20);
            fileData = rsptxt.Substring(54);
            byte[] Response = Common.getByteArray(fileData);
            // A decoded command under 8 bytes is never sent and ends as RT_ERROR, giving
            // RETURN_CODE_PROCESSING_ERROR.
            if (Response.Length < 8)
                rt = IDTechSDK.RETURN_CODE.RT_ERROR;
            else
            {
                rt = IDTechSDK.IDTechComm.sendCommand(Response, ref CMD, cmdLog: true);
                if (rt == IDTechSDK.RETURN_CODE.RT_SUCCESS)
                {
                    // A reply that does not start with 0xA0 counts as an error. For a reply of
                    // length 4, a 0x91 second byte means bytes 2-3 carry the reader's own error
                    // code. For example, 0x91 0x01 0x02 in bytes 1-3 gives 0x0102.
                    if (CMD.Length < 2 || CMD[0] != 0xA0)
                        if (CMD.Length == 1 || CMD.Length == 3 || CMD.Length == 4)
                        {
                            if (CMD.Length == 4 && CMD[1] == 0x91)
                                rt = (IDTechSDK.RETURN_CODE)((CMD[2] << 8) + CMD[3]); // spectrum error
                            else rt = IDTechSDK.RETURN_CODE.RT_ERROR;
                        }
                        else rt = IDTechSDK.RETURN_CODE.RT_ERROR;
                }
            }
            if (rt != 0)
            {
                // The code is cast to ushort and printed as four hex digits, so reader error
                // 0x0102 logs "0X0102".
                strOutputLog += "\r\nKEY CERTIFICATION CMD SEND TO DEVICE RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;
            }

            //construct key exchange block command and send to device
            fileData = "";
            // Builds the key request command as a hex string from the KSN taken out of the first
            // reply.
            rt = IDTechPKI.RKI.Create_KeyRequestCommandString(keyName, KSN, ref fileData);
            if (rt != 0)
            {
                strOutputLog += "KEY EXCHANGE BLOCK CMD SEND TO DEVICE RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;
            }
            byte[] cmdRequest = Common.getByteArray(fileData);
            rt = IDTechSDK.IDTechComm.sendCommand(cmdRequest, ref CMD, cmdLog: true);
            if (rt != 0)
            {
                strOutputLog += "\r\nKEY EXCHANGE BLOCK CMD RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                // Only when the send itself failed is the reply checked. A 4-byte reply with 0x91
                // second replaces rt with the reader's code from bytes 2-3, and any other reply
                // keeps the SDK code.
                if ((CMD.Length < 2 || CMD[0] != 0xA0))
                {
                    if (CMD.Length == 1 || CMD.Length == 3 || CMD.Length == 4)
                    {
                        if (CMD.Length == 4 && CMD[1] == 0x91)
                        {
                            rt = (IDTechSDK.RETURN_CODE)((CMD[2] << 8) + CMD[3]);
                        }
                    }
                    strOutputLog += "\r\nKEY EXCHANGE BLOCK CMD RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                }
            }
            if (rt != 0)
            {
                strOutputLog += "KEY EXCHANGE BLOCK CMD SEND TO DEVICE RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;
            }
            strOutputLog += "\r\nGOT KEY EXCHANGE BLOCK, SEND TO WEB API\r\n";
            // The second request is "KSN=" plus serial plus this upper-case hex, with no "&BLOCK="
            // part.
            tmpReqChallenge2 = Common.getHexStringFromBytes(CMD).ToUpper();
            onlyKSN = "KSN=" + serialnum + tmpReqChallenge2;
            succeeded = SendToWebAPI(isTest, isMfg, onlyKSN, ref rsptxt);
            if (!succeeded || rsptxt.Length < 13)
            {
                strOutputLog += rsptxt;
                return RETURN_CODE.RETURN_CODE_RESOURCE_UNAVAILABLE;
            }
            if (rsptxt.Substring(9, 4) != "0000")
            {
                strOutputLog += rsptxt + "\r\n";
                return RETURN_CODE.RETURN_CODE_XML_NO_RESPONSE;
            }
            strOutputLog += "RECEIVED RESPONSE FROM WEB API\r\n";
            // Length-27 drops the last 14 characters as well as the first 13, so a 120-character
            // reply keeps indices 13-105.
            rsptxt = rsptxt.Substring(13, rsptxt.Length - 27);
            KSN = rsptxt.Substring(15, 20);
            // The key data starts at 36, skipping character 35 after the 20-character KSN, and
            // runs to the end.
            fileData = rsptxt.Substring(36, rsptxt.Length - 36);
            bool reverseBF = false;
            Byte[] verifyAck = null;
            rt = IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(fileData, reverseBF, out verifyAck);
            if (rt != 0)
            {
                strOutputLog += "KEY EXCHANGE VERIFICATION KEY EXCHANGE FAILED AT DEVICE RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;
            }
            bool verified = false;
            // An empty acknowledgement, or one not led by 0xA0, ends with
            // RETURN_CODE_PROCESSING_ERROR and adds nothing to the log.
            if (verifyAck.Length != 0 && verifyAck[0] == 0xA0)
                verified = true;
            if (!verified)
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;

            fileData = "";
            rt = IDTechPKI.RKI.Create_KeyVerificationCommandString(keyName, KSN, ref fileData);
            if (rt != 0)
            {
                strOutputLog += "KEY EXCHANGE VERIFICATION CMD SEND TO DEVICE RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;
            }
            // CMD is replaced by this out array, so its earlier contents are gone.
            rt = IDT_SpectrumPro.SharedController.device_sendDataCommand_ext(fileData, reverseBF, out CMD);
            if (rt != 0)
            {
                strOutputLog += "KEY EXCHANGE VERIFICATION CMD SEND TO DEVICE RET CODE: 0X" + ((ushort)rt).ToString("X4") + "\r\n";
                return RETURN_CODE.RETURN_CODE_PROCESSING_ERROR;
            }
            strOutputLog += "GOT KEY EXCHANGE VERIFICATION RESPONSE\r\n";
            fileData = Common.getHexStringFromBytes(CMD).ToUpper();
            onlyKSN = "KSN=" + serialnum + fileData;
            succeeded = SendToWebAPI(isTest, isMfg, onlyKSN, ref rsptxt);
            if (!succeeded || rsptxt.Length < 13)
            {
                strOutputLog += rsptxt;
                return RETURN_CODE.RETURN_CODE_RESOURCE_UNAVAILABLE;
            }
            if (rsptxt.Substring(9, 4) != "0000")
            {
                // Unlike the first two round trips, the reply text is not logged here, only a
                // fixed message.
                strOutputLog += "\r\nGOT NO ACK FROM KEY EXCHANGE VERIFICATION RESPONSE\r\n";
                return RETURN_CODE.RETURN_CODE_XML_NO_RESPONSE;
            }
            rsptxt = rsptxt.Substring(13, rsptxt.Length - 27);
            // The only output value is characters 15-34 of the trimmed third reply.
            rkmsBB = rsptxt.Substring(15, 20);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS_COMM_TIMEOUT;
        }
        #endregion

    }
}
