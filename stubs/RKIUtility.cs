// Stand-in for the RKIUtility library, which cannot be had on this machine: the string-key
// command builders that RKIWeb calls, written from their callers. They build hex commands the
// way IDTechPKI's builders do, and refuse an empty value.
namespace RKIUtility
{
    public class RKI
    {
        public bool cmdStringKeyRequestWithFunctionID(string value, string functionID, ref string command)
        {
            return Build(IDTechPKI.RKI.KeyRequestMarker, value, functionID, ref command);
        }

        public bool cmdStringKeyVerification(string value, ref string command)
        {
            return Build(IDTechPKI.RKI.KeyVerificationMarker, value, "", ref command);
        }

        public bool cmdStringKeyVerificationFunctionID(string value, string functionID, ref string command)
        {
            return Build(IDTechPKI.RKI.KeyVerificationMarker, value, functionID, ref command);
        }

        private static bool Build(string marker, string value, string functionID, ref string command)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            command = IDTechPKI.RKI.Build(marker, value, functionID);
            return true;
        }
    }
}
