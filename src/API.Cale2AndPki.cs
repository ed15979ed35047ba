/*
 * Runs remote key injection for a reader by relaying data between the device, a key server and the
 * IDTechPKI helpers, and reports the outcome as a bool, an accumulated text log and a short rkmsBB
 * value. ProcessRKICALE2 runs the whole exchange itself: three server posts, each checked for a
 * "00" status at a fixed offset, with C6-group device commands in between whose replies feed the
 * next request. The other entry points work out test mode from the CSK certificate, hex-encode it,
 * and pass the work to an NGA or IDG routine chosen by protocol type. A RETURN_CODE other than
 * success becomes false, with rkmsBB set to "nothing". strOutputLog and rkmsBB are ref parameters
 * that the methods append to or overwrite.
 */
#pragma warning disable 1591

using System;
using IDTechSDK;
using IDTechPKI;

namespace RKIWeb
{
    public partial class API
    {
        /// <summary>
        /// Runs the sequence public key post, F8, CF, KEYING post, 44, D4, VERIFY post, and stops
        /// with false at the first failed step. certCSK and certCEK must be non-null, since both
        /// are read before any check. The result of EndSecureTask is not checked, so true is
        /// returned once the VERIFY status passes.
        /// </summary>
        public static bool ProcessRKICALE2(bool isTest, string serialnum, byte[] certCSK, byte[] certCEK, ref string rkmsBB,ref string strOutputLog)
        {
            RKIUtility.RKI rki = new RKIUtility.RKI();

            // This "0000" becomes _stringBB and is the BB argument to both Create_ command
            // builders.
            string strCommand = "0000";

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            string _stringBB = strCommand; string _deviceData = ""; string _stringDB = "";
            byte[] _commandBytes;
            // 1024+512+256+128+2+1+2+1+128 gives a 2054-byte buffer. It is passed by ref, so each
            // device call can replace it with its own array.
            byte[] _byteResponse = new byte[1024 + 512 + 256 + 128 + 2 + 1 + 2 + 1 + 128];
            string _request = "";
            byte[] _OutputResponse = null;
            string _resultDescription = "";

            // Both outputs are cleared first, so an early return leaves rkmsBB empty and the log
            // holding only this run's text.
            rkmsBB = "";
            strOutputLog = "";


            ushort responseStartIndex = 0;

            {
                string bdkCSKString = Common.getHexStringFromBytes(certCSK);
                string bdkCEKString = "";
                // An empty certCEK leaves the CEK hex empty, and the request is still sent.
                if (certCEK.Length > 0)
                {
                    bdkCEKString = Common.getHexStringFromBytes(certCEK).ToUpper();
                }

                // The request is plain concatenation: the serial number directly followed by the
                // upper-case CSK hex, then the CEK marker and the CEK hex.
                _request = "<PublicKey><KeyType>"
                 + serialnum
                 + bdkCSKString.ToUpper()
                 + "</CSK><CEK>"
                 + bdkCEKString;

                // When PostRKICALE returns false, _resultDescription carries its error text into
                // the log. When it returns true, the field holds the raw server reply that the
                // offsets below slice.
                if (!PostRKICALE(isTest, _request, ref _resultDescription))
                {
                    strOutputLog = strOutputLog + _resultDescription + "\r\n";
                    strOutputLog = strOutputLog + "Server Error\r\n";
                    return false;
                }
                else
                {
                    // The status is read at raw index 532, before the 64-character prefix is
                    // removed. A reply shorter than 534 characters makes Substring throw instead
                    // of returning false.
                    if (!(_resultDescription.Substring(532, 2).Equals("00")))
                    {
                        // The failure log leaves out the first 64 characters of the reply.
                        strOutputLog = strOutputLog + _resultDescription.Substring(64, _resultDescription.Length - 64) + "\r\n";
                        strOutputLog = strOutputLog + "Called RKI Fail.\r\n";
                        return false;
                    }
                    else//good result
                    {

                        //Process server result
                        responseStartIndex = 64;
                        // After this the reply has lost its first 64 characters, and every later
                        // offset counts from there.
                        _resultDescription = _resultDescription.Substring(responseStartIndex, _resultDescription.Length - responseStartIndex);

                        // _stringDB is the 66 characters at indexes 10 to 75 of the stripped
                        // reply.
                        _stringDB = _resultDescription.Substring(8 + 2, 64 + 2);
                        // Device data starts at 64+8+4+2+2 = 80 and runs to the end. For example,
                        // a 200-character stripped reply gives 120 characters.
                        _deviceData = _resultDescription.Substring(64 + 8 + 4 + 2 + 2, _resultDescription.Length - 64 - 8 - 4 - 2 - 2);

                        _commandBytes = Common.getByteArray(_deviceData);
                        // Only the return code of this F8 call is used. Its reply in
                        // _OutputResponse is not read.
                        rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("C6")[0], Common.getByteArray("F8")[0], _commandBytes, ref _OutputResponse, 0);
                        if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            strOutputLog = strOutputLog + "Failed to call F8 from MBED or APK: " + String.Format("0x{0:X}", (UInt16)rt) + "\r\n";
                            return false;
                        }
                        else
                        {
                            strOutputLog = strOutputLog + "F8 from MBED or APK success\r\n";
                        }

                        _deviceData = "";
                        // The key request command is built from "0000" and the _stringDB taken
                        // from the first server reply, so F8 must succeed before this step runs.
                        rt = IDTechPKI.RKI.Create_KeyRequestCommandString(_stringBB, _stringDB, ref _deviceData);


                        if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            strOutputLog = strOutputLog + "Failed to get 5408 Result from Dynapro: " + String.Format("0x{0:X}", (UInt16)rt) + "\r\n";
                            return false;
                        }

                        _commandBytes = Common.getByteArray(_deviceData);
                        // The reply is hex-encoded before rt is checked. On failure that hex is
                        // dropped by the return.
                        rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("C6")[0], Common.getByteArray("CF")[0], _commandBytes, ref _byteResponse, 0);
                        _deviceData = Common.getHexStringFromBytes(_byteResponse).ToUpper();

                        if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            strOutputLog = strOutputLog + "Failed to get 5408 Result from Dynapro: " + String.Format("0x{0:X}", (UInt16)rt) + "\r\n";
                            return false;
                        }
                        else
                        {
                            strOutputLog = strOutputLog + "CF from MBED or APK success\r\n";
                        }

                        // The KEYING request is the serial number directly followed by the
                        // upper-case hex of the CF reply.
                        _request = "<KEYING><KSN>"
                                       + serialnum
                                       + _deviceData;
                        if (PostRKICALE(isTest, _request, ref _resultDescription) == false) //FAIL
                        {
                            strOutputLog = strOutputLog + _resultDescription;
                            return false;
                        }

                        // The KEYING status sits at raw index 534, a different offset from the
                        // first reply.
                        if (_resultDescription.Substring(534, 2).Equals("00") == false) //result is fail
                        {
                            strOutputLog = strOutputLog + _resultDescription + "\r\n";
                            strOutputLog = strOutputLog + "Called RKI Fail.\r\n";
                            return false;
                        }
                        strOutputLog = strOutputLog + "KEYING from RKI server success\r\n";
                        // responseStartIndex is still 64, so the KEYING reply is sliced like the
                        // first one. _stringDB now comes from this reply and is the value the
                        // verification command uses.
                        _resultDescription = _resultDescription.Substring(responseStartIndex, _resultDescription.Length - responseStartIndex);
                        _stringDB = _resultDescription.Substring(8 + 2, 64 + 2);
                        _deviceData = _resultDescription.Substring(64 + 8 + 4 + 2 + 2, _resultDescription.Length - 64 - 8 - 4 - 2 - 2);

                        _commandBytes = Common.getByteArray(_deviceData);

                        // The device data from the KEYING reply is sent with 44. The log strings
                        // call this step 5444.
                        rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("C6")[0], Common.getByteArray("44")[0], _commandBytes, ref _byteResponse, 0);
                        if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            // After a successful load the log line is written first, then
                            // _deviceData is overwritten with the reader's reply.
                            _deviceData = "<Send 5444 To MBED or APK Sucess!>";
                            strOutputLog = strOutputLog + _deviceData + "\r\n";
                            _deviceData = Common.getHexStringFromBytes(_byteResponse);
                            _deviceData = _deviceData.ToUpper();
                        }
                        else
                        {
                            strOutputLog = strOutputLog + "Failed to call  5444 from MBED or APK: " + String.Format("0x{0:X}", (UInt16)rt) + "\r\n";
                            return false;
                        }

                        _deviceData = "";
                        // The verification command built here is sent with the D4 request; the
                        // reader's D4 reply is what goes to the server.
                        rt = IDTechPKI.RKI.Create_KeyVerificationCommandString(_stringBB, _stringDB, ref _deviceData);
                        if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                        {
                            strOutputLog = strOutputLog + "Generate 5452 For Dynapro Fail: " + String.Format("0x{0:X}", (UInt16)rt) + "\r\n";
                            return false;
                        }
                        _commandBytes = Common.getByteArray(_deviceData);

                        {
                            rt = IDT_Device.SharedController.device_sendVivoCommandP2_ext(Common.getByteArray("C6")[0], Common.getByteArray("D4")[0], _commandBytes, ref _byteResponse, 0);
                            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                            {
                                _deviceData = "Get D4 Success.";
                                strOutputLog = strOutputLog + _deviceData + "\r\n";
                                _deviceData = Common.getHexStringFromBytes(_byteResponse);
                                _deviceData = _deviceData.ToUpper();
                            }
                            else
                            {
                                strOutputLog = strOutputLog + "Failed to get  D4 from MBED or APK: " + String.Format("0x{0:X}", (UInt16)rt) + "\r\n";
                                return false;
                            }
                        }

                        // The VERIFY request is the serial number directly followed by the
                        // upper-case hex of the D4 reply.
                        _request = "<VERIFY><KSN>" + serialnum + _deviceData;
                        if (PostRKICALE(isTest, _request, ref _resultDescription) == false) //FAIL
                        {
                            strOutputLog = strOutputLog + _resultDescription;
                            return false;
                        }
                        // The VERIFY status is read at raw index 524.
                        if (_resultDescription.Substring(524, 2).Equals("00") == false) //result is fail
                        {
                            strOutputLog = strOutputLog + _resultDescription + "\r\n";
                            strOutputLog = strOutputLog + "Called RKI Fail.\r\n";
                            return false;
                        }
                        _resultDescription = _resultDescription.Substring(responseStartIndex, _resultDescription.Length - responseStartIndex);
                        // rkmsBB takes 4 characters from index 8 of the stripped reply, which is
                        // raw indexes 72 to 75.
                        rkmsBB = _resultDescription.Substring(8, 4);
                        rt = IDTechPKI.UMFG.EndSecureTask(ref _resultDescription);
                    }
                }
            }

            // This is reached only after every device call and all three server statuses have
            // succeeded.
            return true;

        }

        /// <summary>
        /// Runs injection without a CEK and with false for the isMfg flag. Test or production mode
        /// is chosen by IDTechPKI.RKI.isTestCert on the CSK certificate.
        /// </summary>
        public static bool ProcessRKIPKI(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, ref string rkmsBB, ref string strOutputLog)
        {
            bool blSucc = false;
            bool isTestCert = IDTechPKI.RKI.isTestCert(certCSK);
            string bdkCSKString = Common.getHexStringFromBytes(certCSK).ToUpper();
            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // DEVICE_PROTOCOL_DYNA goes to ProcessRKI_NGA. Every other protocol value goes to
            // ProcessRKI_IDG.
            if (prottype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_DYNA)
                rt = ProcessRKI_NGA(isTestCert, false, serialnum, bdkCSKString, ref rkmsBB, ref strOutputLog);
            else
                rt = ProcessRKI_IDG(isTestCert, false, serialnum, bdkCSKString, ref rkmsBB, ref strOutputLog);

            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                blSucc = true;
            else
            {
                // On failure this message is appended to the exchange's log, which keeps the
                // reason, and rkmsBB is set to "nothing".
                strOutputLog += "Call RKI Fail";
                rkmsBB = "nothing";
            }

            return blSucc;
        }

        /// <summary>
        /// Same as ProcessRKIPKI2_URL, but any URL that the callee returns is thrown away.
        /// </summary>
        public static bool ProcessRKIPKI2(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK, ref string rkmsBB, ref string strOutputLog)
        {
            string webURL = string.Empty;
            return ProcessRKIPKI2_URL(prottype, serialnum, certCSK, certCEK, ref rkmsBB, ref strOutputLog, ref webURL);
        }
        /// <summary>
        /// Passes true for isMfg on every path. The CEK is used only for non-DYNA devices when
        /// certCEK is non-empty, and certCEK must be non-null because its Length is read.
        /// </summary>
        public static bool ProcessRKIPKI2_URL(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, byte[] certCEK, ref string rkmsBB, ref string strOutputLog, ref string webURL)
        {
            bool blSucc = false;
            bool isMfg = true;
            bool isTestCert = IDTechPKI.RKI.isTestCert(certCSK);

            string bdkCSKString = Common.getHexStringFromBytes(certCSK).ToUpper();
            string bdkCEKString = "";
            if (certCEK.Length > 0)
            {
                bdkCEKString = Common.getHexStringFromBytes(certCEK).ToUpper();
            }

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            // For DYNA devices the CEK is ignored and webURL is left unchanged.
            if (prottype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_DYNA)
                rt = ProcessRKI_NGA(isTestCert, isMfg, serialnum, bdkCSKString, ref rkmsBB, ref strOutputLog);
            else
            {
                // An empty certCEK falls back to ProcessRKI_IDG, which is not given webURL. Only
                // ProcessRKI_IDG2_URL receives webURL and can set it.
                if (string.IsNullOrEmpty(bdkCEKString))
                    rt = ProcessRKI_IDG(isTestCert, isMfg, serialnum, bdkCSKString, ref rkmsBB, ref strOutputLog);
                else
                    rt = ProcessRKI_IDG2_URL(isTestCert, isMfg, serialnum, bdkCSKString, bdkCEKString, ref rkmsBB, ref strOutputLog, ref webURL);
            }

            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                blSucc = true;
            else
            {
                // Failure handling matches ProcessRKIPKI: the text has no line break and rkmsBB
                // becomes "nothing".
                strOutputLog += "Call RKI Fail";
                rkmsBB = "nothing";
            }

            return blSucc;
        }
        
        /// <summary>
        /// Passes false for the isMfg flag and sends non-DYNA devices to ProcessRKI_IDG_URL, which
        /// can set webURL. Unlike the other entry points, it logs the chosen mode first.
        /// </summary>
        public static bool ProcessRKIMFG_URL(DEVICE_PROTOCOL_Types prottype, string serialnum, byte[] certCSK, ref string rkmsBB, ref string strOutputLog, ref string webURL)
        {
            bool blSucc = false;
            bool isTestMode = IDTechPKI.RKI.isTestCert(certCSK);

            // The mode label is appended with no line break. Later log text, such as the failure
            // message that begins with a space, follows on the same line.
            if (isTestMode)
                strOutputLog += "RKI Mode:TEST";
            else
                strOutputLog += "RKI Mode:Production";

            string bdkCSKString = Common.getHexStringFromBytes(certCSK).ToUpper();

            RETURN_CODE rt = RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            if (prottype == DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_DYNA)
                rt = ProcessRKI_NGA(isTestMode, false, serialnum, bdkCSKString, ref rkmsBB, ref strOutputLog);
            else
            {
                // No CEK is involved here, so every non-DYNA device goes through
                // ProcessRKI_IDG_URL.
                rt = ProcessRKI_IDG_URL(isTestMode, false, serialnum, bdkCSKString, ref rkmsBB, ref strOutputLog, ref webURL);
            }

            if (rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
                blSucc = true;
            else
            {
                // As in the other entry points, the failure text is appended to the log; here it
                // carries the hex return code and its description.
                strOutputLog += " Call RKI Failed." + "(" + String.Format("0x{0:X}", (UInt16)rt) + ")" + errorCode.getErrorString(rt) + "\r\n";
                rkmsBB = "nothing";
            }

            // This is true only when the NGA or IDG routine returned RETURN_CODE_DO_SUCCESS.
            return blSucc;
        }
    }
}

#pragma warning restore 1591
