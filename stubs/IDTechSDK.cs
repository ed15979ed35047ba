// Stand-in for the card reader SDK (namespace IDTechSDK) and for the reader behind it, which
// cannot be had on this machine. It holds only the members that RKIWeb calls, and a loopback
// reader with memory: connectReader plugs one in. With no reader connected every command returns
// RETURN_CODE_NO_RESPONSE and an empty reply. Connected, every command succeeds: a command that
// carries data answers with that data and the reader keeps it; a command without data answers
// with what the reader keeps (after connecting, a 10-byte identity). A data command given as
// text is read as hex; IDT_Device's is a command byte followed by its data, and an empty one gets
// no answer. The reply always replaces the caller's buffer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IDTechSDK
{
    public enum RETURN_CODE
    {
        RETURN_CODE_DO_SUCCESS = 0,
        RETURN_CODE_OK = 0,
        RT_SUCCESS = 0,
        RETURN_CODE_OK_NGA_ALL_COMPLETED = 0,
        RETURN_CODE_GENERIC_FAIL = 1,
        RT_ERROR,
        RETURN_CODE_ERROR,
        RETURN_CODE_NAK,
        RETURN_CODE_NO_RESPONSE,
        RETURN_CODE_DO_ENCRYPTION_SERVER_FAIL,
        RETURN_CODE_DO_ENCRYPTION_INVALID_INPUT,
        RETURN_CODE_DO_ENCRYPTION_DEVICE_FAIL,
        PKI_SPECIAL_TASK_ERROR,
        PKI_KEY_INJECTION_ERROR,
        PKI_SEND_VERIFICATION_RESPONSE_FAILED,
        ERROR_WEB_RETURN_FAIL,
        ERROR_DEVICE_RETURN_FAIL,
        ERROR_CREATE_KEYRECEIPT,
        RETURN_CODE_KEYREGEN__WS_CONNECT_FAIL,
        RETURN_CODE_KEYREGEN__SERVER_SEND_FAIL,
        RETURN_CODE_KEYREGEN_ERROR_CGN_RESPONSE,
        RETURN_CODE_KEYREGEN_ERROR_CGN_CMD_ERROR,
        RETURN_CODE_KEYREGEN_ERROR_SEND_CGN_CMD,
        RETURN_CODE_KEYREGEN_ERROR_GENERATE_KEY,
        RETURN_CODE_KEYREGEN_ERROR_SEND_STRING_KEY_CMD,
        RETURN_CODE_KEYREGEN__STRING_KEY_VERIFY_FAIL,
        RETURN_CODE_KEYREGEN_OK_PROMPT_TO_GO_ONLINE_FOR_MFG,
        RETURN_CODE_KEYREGEN_ERROR_SEND_STRING_KEY_VERIFY_CMD,
        RETURN_CODE_KEYREGEN_ERROR_PREPARE_STRING_KEY_VERIFY,
        RETURN_CODE_KEYREGEN_ERROR_SEND_STRING_KEY_VERIFY_RESPONSE,
        RETURN_CODE_KEYREGEN__SERVER_SEND_TR34_KEY_FAIL,
        RETURN_CODE_KEYREGEN__WS_TR34_REQ_FAIL
    }

    public enum IDT_DEVICE_Types
    {
        IDT_DEVICE_AUGUSTA,
        IDT_DEVICE_AUGUSTA_SCIDEVICE,
        IDT_DEVICE_KB,
        IDT_DEVICE_SPECTRUM_PRO,
        IDT_DEVICE_VP3300,
        IDT_DEVICE_VP3300HID,
        IDT_DEVICE_VP3350,
        IDT_DEVICE_VP3350HID,
        IDT_DEVICE_VP5300,
        IDT_DEVICE_VP6500,
        IDT_DEVICE_VP6800,
        BT_IDG,
        BT_KB,
        BT_VIVOPAY_5200,
        BT_VIVOPAY_8200
    }

    public enum DEVICE_PROTOCOL_Types
    {
        DEVICE_PROTOCOL_DYNA,
        DPT_VP3300HID,
        ITP,
        SPA2
    }

    public enum DEVICE_INTERFACE_Types
    {
    }

    public static class errorCode
    {
        public static string getErrorString(RETURN_CODE code)
        {
            if (code == RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return "Success";
            }
            if (Enum.IsDefined(typeof(RETURN_CODE), code))
            {
                return code.ToString().Replace('_', ' ');
            }
            return "Reader status " + ((ushort)code).ToString("X4", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The loopback reader that every controller and command talks to.</summary>
    internal static class Reader
    {
        internal static bool Connected;
        internal static IDT_DEVICE_Types Type;
        internal static DEVICE_PROTOCOL_Types Protocol;
        private static byte[] memory = new byte[0];

        internal static void Connect(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            Connected = true;
            Type = type;
            Protocol = protocol;
            memory = new byte[] { 0x49, 0x44, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
        }

        internal static RETURN_CODE Exchange(byte[] data, out byte[] reply)
        {
            if (!Connected)
            {
                reply = new byte[0];
                return RETURN_CODE.RETURN_CODE_NO_RESPONSE;
            }
            if (data != null && data.Length > 0)
            {
                memory = (byte[])data.Clone();
            }
            reply = (byte[])memory.Clone();
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        internal static RETURN_CODE Exchange(string hexData, out byte[] reply)
        {
            return Exchange(Hex(hexData), out reply);
        }

        internal static byte[] Hex(string hexData)
        {
            List<byte> bytes = new List<byte>();
            string digits = new string(hexData.Where(Uri.IsHexDigit).ToArray());
            for (int i = 0; i < digits.Length; i += 2)
            {
                bytes.Add(Convert.ToByte(digits.Substring(i, Math.Min(2, digits.Length - i)), 16));
            }
            return bytes.ToArray();
        }
    }

    public class IDT_Device
    {
        public static IDT_Device SharedController { get; } = new IDT_Device();

        /// <summary>Plugs a loopback reader of the given type and protocol in.</summary>
        public static void connectReader(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol)
        {
            Reader.Connect(type, protocol);
        }

        /// <summary>Unplugs the reader.</summary>
        public static void disconnectReader()
        {
            Reader.Connected = false;
        }

        public static IDT_DEVICE_Types getDeviceType()
        {
            return Reader.Type;
        }

        public static DEVICE_PROTOCOL_Types getProtocolType()
        {
            return Reader.Protocol;
        }

        public static DEVICE_INTERFACE_Types getConnectionType()
        {
            return default(DEVICE_INTERFACE_Types);
        }

        public RETURN_CODE device_sendVivoCommandP2_ext(byte command, byte subCommand, byte[] data, ref byte[] response, int timeout, bool firmware = false, string outputCommand = "")
        {
            return Reader.Exchange(data, out response);
        }

        /// <summary>The command's first byte is its code and the rest its data.</summary>
        public RETURN_CODE device_sendDataCommand_ext(string command, bool calcLRC, ref byte[] response, int timeout, bool firmware, string outputCommand)
        {
            byte[] bytes = Reader.Hex(command);
            if (bytes.Length == 0)
            {
                response = new byte[0];
                return RETURN_CODE.RETURN_CODE_NO_RESPONSE;
            }
            return Reader.Exchange(bytes.Skip(1).ToArray(), out response);
        }
    }

    public class IDT_SpectrumPro
    {
        public static IDT_SpectrumPro SharedController { get; } = new IDT_SpectrumPro();

        public RETURN_CODE device_sendDataCommand_ext(string command, bool reverseBF, out byte[] response)
        {
            return Reader.Exchange(command, out response);
        }

        public RETURN_CODE device_sendDataCommand_ext(string command, bool reverseBF, ref byte[] response, int responseLength, bool firmware)
        {
            return Reader.Exchange(command, out response);
        }
    }

    public class IDTechComm
    {
        public static bool calcNextITP;
        public static bool calcNextNGA;
        public bool rkiUpdate;
        public bool rkiUpdateSM;

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool cmdLog = false, string note = "")
        {
            return Reader.Exchange(command, out response);
        }

        public static RETURN_CODE sendCommand(byte[] command, ref byte[] response, bool cmdLog, int extraLength, string note)
        {
            return Reader.Exchange(command, out response);
        }
    }

    public static class Profile
    {
        private static readonly IDTechComm comm = new IDTechComm();

        public static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string name)
        {
            return comm;
        }
    }
}
