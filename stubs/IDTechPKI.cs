// Stand-in for the IDTechPKI library, which cannot be had on this machine: the certificate test
// and the key request and key verification command builders that RKIWeb calls, written from
// their callers. A command is its kind's marker bytes followed by the hex of both values.
using System.Text;
using IDTechSDK;

namespace IDTechPKI
{
    public static class RKI
    {
        /// <summary>Marker bytes that lead every key request command.</summary>
        public const string KeyRequestMarker = "4B52";
        /// <summary>Marker bytes that lead every key verification command.</summary>
        public const string KeyVerificationMarker = "4B56";

        /// <summary>A test certificate holds the ASCII text "TEST".</summary>
        public static bool isTestCert(byte[] cert)
        {
            return Encoding.ASCII.GetString(cert).Contains("TEST");
        }

        public static RETURN_CODE Create_KeyRequestCommandString(string sequence, string keyInfo, ref string command)
        {
            command = Build(KeyRequestMarker, sequence, keyInfo);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        public static RETURN_CODE Create_KeyVerificationCommandString(string sequence, string keyInfo, ref string command)
        {
            command = Build(KeyVerificationMarker, sequence, keyInfo);
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }

        internal static string Build(string marker, params string[] values)
        {
            StringBuilder command = new StringBuilder(marker);
            foreach (byte b in Encoding.ASCII.GetBytes(string.Concat(values)))
            {
                command.Append(b.ToString("X2"));
            }
            return command.ToString();
        }
    }

    public static class UMFG
    {
        public static RETURN_CODE EndSecureTask(ref string text)
        {
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
        }
    }
}
