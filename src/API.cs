/*
 * Sends form-urlencoded POST requests to HTTPS endpoints picked from test and manufacturing flags,
 * and reports the outcome as a bool plus text passed back through a ref string. On success the
 * reply body is uppercased and its CRLF pairs removed. On a WebException the text becomes the
 * exception message, or the server's error body for protocol errors. SubmitPostData is the shared
 * sender behind SendToWebAPI, the legacy, symmetric and CALE helpers, while GetCustomKeys and
 * SendToWebPKIRKI build their requests inline. Only WebException is caught, so other exceptions
 * reach the caller.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using IDTechSDK;
using System.Text;
using System.IO;
using RKIUtility;

namespace RKIWeb
{
    public partial class API
    {
        private const string CE_PaddingMethod = "2";
        private const string SA_SaltLength = "2";
        private const string FC_ServerSessionKey = "1";
        private const string RF_ReturnMethod = "0";
        private const string RG_HashAlgorithm = "1";
        private const string SuccessCode = "89";
        private const string strMessageDeviceRKIIdentified = "Device identified for RKI.";
        private const string strMessageDeviceCertReceived = "Device certificate was received.";
        private const string strMessageHostCertReceived = "Host certificates were received.";
        private const string strMessageHostCertValidated = "Host certificates were validated.";
        private const string strMessageHostCertValidatedErr = "Error validating Host certificates.";
        private const string strMessageDeviceKeyRequest = "Key request from device was successful.";
        private const string strMessageDeviceKeyRequestErr = "Device failed on Key Request command.";
        private const string strMessageHostKeyRequest = "Received key from the host.";
        private const string strMessageHostKeyRequestErr = "Error receiving key from the host.";
        private const string strMessageDeviceLoadKey = "Device successfully loaded the key.";
        private const string strMessageDeviceLoadKeyErr = "Device failed to load the key.";
        private const string strMessageDeviceVerifyKey = "Device key verification command was successful.";
        private const string strMessageDeviceVerifyKeyErr = "Device failed on key verification command.";
        private const string strMessageHostVerifyKeyErr = "Host failed to verify device key loaded. Device sent wrong message.";
        private const bool isClearInstallation = true;
        private const string ENDLINE = "\r\n";
        // Size of the reply buffer for the NGA exchange's reader commands.
        private const int MAX_REQUEST_LENGTH = 1024;
        // The shortest CGN command, in bytes.
        private const int CGN_xml_inc_length = 16;
        // Index of the byte of the reader's CGN3 reply that must hold 176 (0xB0).
        private const int CGN_xml_key_length_offset = 8;

        public API()
        {
        }

        /// <summary>
        /// Posts the username as a single form field and returns true with the normalised reply, or
        /// false with error text in responseText.
        /// </summary>
        public static bool GetCustomKeys(bool IsTest, bool isMFG, string username, ref string responseText)
        {
            try
            {
                string postData = "username=" + username;

                string webAddr = @"https://rki.id.tech/RKIService/api/get_custom_keys_rba.php";
                int isLUAT = 0;

                if (isLUAT != 0)
                {
                    webAddr = @"https://rki.id.tech:8443/RKIService/api/get_custom_keys_rba.php";
                }
                else
                {
                    // The host depends on the flag pair: test with MFG, test without MFG and live
                    // without MFG each pick their own host. Live with MFG keeps the address
                    // assigned first.
                    if (IsTest)
                    {
                        if (isMFG)
                        {
                            webAddr = @"https://api.rkitest.com/api/get_custom_keys_rba.php";
                        }
                    }

                    if (IsTest == true && isMFG == false)
                    {
                        webAddr = @"https://rkutest.id.tech/api/get_custom_keys_rba.php";
                    }

                    if (IsTest == false && isMFG == false)
                    {
                        webAddr = @"https://rku.id.tech/api/get_custom_keys_rba.php";
                    }
                }

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(webAddr);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";

                byte[] bytes = Encoding.UTF8.GetBytes(postData);
                // StreamWriter(Stream) writes UTF-8 without a BOM, so the byte count measured here
                // matches what is written. Otherwise the request would be rejected for a length
                // mismatch.
                webRequest.ContentLength = bytes.Length;

                StreamWriter writeStream = new StreamWriter(webRequest.GetRequestStream());
                writeStream.Write(postData);
                // Flush pushes the buffered body onto the request stream before GetResponse is
                // called. Unflushed bytes would leave the body shorter than ContentLength.
                writeStream.Flush();

                using (StreamReader responseStream = new System.IO.StreamReader(((HttpWebResponse)webRequest.GetResponse()).GetResponseStream()))
                {
                    // Uppercasing and then removing "\r\n" pairs gives callers a single-line,
                    // case-normalised reply. A lone "\n" is not removed.
                    string response = responseStream.ReadToEnd().ToUpper();
                    responseText = response.Replace("\r\n", string.Empty);
                    return true;
                }
            }
            catch (WebException webe)
            {
                responseText = webe.Message;
                // For HTTP error statuses the server body replaces the exception message, even
                // when that body is empty. Unlike the success path, it is neither uppercased nor
                // stripped.
                if (webe.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader sr = new StreamReader(webe.Response.GetResponseStream()))
                    {
                        responseText = sr.ReadToEnd();
                    }
                }
            }
            // Reached only after a WebException was handled; every successful read returns true
            // inside the using block.
            return false;
        }

        /// <summary>
        /// Builds the address from host, path prefix and script name using the same flag rules as
        /// GetCustomKeys, then delegates to SubmitPostData.
        /// </summary>
        private static bool SendToWebAPI(bool IsTest, bool isMFG, string postData, ref string responseText)
        {
            bool isLUAT = false;
            string envSelect = @"https://rku.id.tech";
            string DB = @"/api";
            string RA = @"/rkw.php";
            if (isLUAT)
            {
                DB = @"/RKIService/api";
                envSelect = @"https://rki.id.tech:8443";
            }
            else
            {
                if (IsTest)
                {
                    if (isMFG)
                    {
                        envSelect = @"https://api.rkitest.com";
                        RA = @"/rkw_dev.php";
                    }
                }

                if (IsTest == true && isMFG == false)
                {
                    envSelect = @"https://rkutest.id.tech";
                    // Both test environments use the dev script, while live environments keep the
                    // default script.
                    RA = @"/rkw_dev.php";
                }

                if (IsTest == false && isMFG == false)
                {
                    envSelect = @"https://rku.id.tech";
                }
            }

            // For example, IsTest=true and isMFG=false joins the second test host, "/api" and
            // "/rkw_dev.php". IsTest=false and isMFG=true joins the default host, "/api" and
            // "/rkw.php".
            string webAddr = envSelect + DB + RA;

            // Live without MFG replaces the script with the file-signed one; the host and prefix
            // stay the same.
            if (!IsTest && isMFG == false && isLUAT == false)
            {
                webAddr = envSelect + DB + @"/rkw_fs.php";
            }

            bool rt = false;
            try
            {
                // SubmitPostData already handles WebException itself and then returns false with
                // the message or server body.
                rt = SubmitPostData(webAddr, postData, ref responseText);
            }
            catch(WebException webe)
            {
                responseText = webe.Message;
                return false;
            }
            return rt;

        }

        /// <summary>
        /// Same environment selection as SendToWebAPI but with API path segments. URLWebService is
        /// a ref so the caller learns the full address that was posted to.
        /// </summary>
        private static bool SendToWebPKIRKI(bool IsTest, bool isMFG, string postData, ref string responseText, ref string URLWebService)
        {
            bool isLUAT = false;
            string envSelect = @"https://rku.id.tech";
            URLWebService = @"/API";
            // Every branch sets RA to the same value, so only the host and the live file-signed
            // override change the final address.
            string RA = @"/API_Local";
            if (isLUAT)
            {
                URLWebService = @"/RKIService/API";
                envSelect = @"https://rki.id.tech:8443";
            }
            else
            {
                if (IsTest)
                {
                    if (isMFG)
                    {
                        envSelect = @"https://api.rkitest.com";
                        RA = @"/API_Local";
                    }
                }

                if (IsTest == true && isMFG == false)
                {
                    envSelect = @"https://rkutest.id.tech";
                    RA = @"/API_Local";
                }

                if (IsTest == false && isMFG == false)
                {
                    envSelect = @"https://rku.id.tech";
                }

            }

            string webAddr = envSelect + URLWebService + RA;

            // Live without MFG uses the file-signed endpoint in place of API_Local.
            if (!IsTest && isMFG == false && isLUAT == false)
            {
                webAddr = envSelect + URLWebService + @"/API_Local_FileSigned";
            }

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(webAddr);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";
                // URLWebService is overwritten with the full address only after WebRequest.Create
                // succeeds. If Create throws, the caller still holds just the path segment.
                URLWebService = webAddr;

                byte[] bytes = Encoding.UTF8.GetBytes(postData);
                webRequest.ContentLength = bytes.Length;

                StreamWriter writeStream = new StreamWriter(webRequest.GetRequestStream());
                writeStream.Write(postData);
                writeStream.Flush();

                using (StreamReader responseStream = new System.IO.StreamReader(((HttpWebResponse)webRequest.GetResponse()).GetResponseStream()))
                {
                    string response = responseStream.ReadToEnd().ToUpper();
                    responseText = response.Replace("\r\n", string.Empty);
                    return true;
                }
            }
            catch (WebException webe)
            {
                responseText = webe.Message;
                string responseDetail = "";

                // A 404 is matched by comparing the whole exception message, ignoring case, to the
                // fixed English text. When it matches, the address is prefixed so the caller can
                // see which endpoint was missing.
                if (string.Equals(responseText, "THE REMOTE SERVER RETURNED AN ERROR: (404) NOT FOUND.", StringComparison.OrdinalIgnoreCase))
                {
                    responseText = webAddr + "\r\n" + webe.Message;
                    return false;
                }

                if (webe.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader sr = new StreamReader(webe.Response.GetResponseStream()))
                    {
                        responseDetail = sr.ReadToEnd();

                    }
                    // An empty error body keeps the exception message, unlike GetCustomKeys, which
                    // overwrites it regardless.
                    if (!String.IsNullOrEmpty(responseDetail))
                    {
                        responseText = responseDetail;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Shared POST helper: returns true with the uppercased, CRLF-free body, or false with the
        /// error text. Exceptions other than WebException propagate.
        /// </summary>
        private static bool SubmitPostData(string webAddr, string postData, ref string responseText)
        {
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(webAddr);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";
                byte[] bytes = Encoding.UTF8.GetBytes(postData);

                webRequest.ContentLength = bytes.Length;

                StreamWriter writeStream = new StreamWriter(webRequest.GetRequestStream());
                writeStream.Write(postData);
                writeStream.Flush();

                using (StreamReader responseStream = new System.IO.StreamReader(((HttpWebResponse)webRequest.GetResponse()).GetResponseStream()))
                {
                    string response = responseStream.ReadToEnd().ToUpper();
                    responseText = response.Replace("\r\n", string.Empty);
                    return true;
                }
            }
            catch (WebException webe)
            {
                responseText = webe.Message;
                string responseDetail = "";

                // Here a 404 is detected by a substring search rather than full equality, so a
                // message that only contains the text still counts. The returned text is just the
                // exception message, without the address.
                if (responseText.IndexOf("THE REMOTE SERVER RETURNED AN ERROR: (404) NOT FOUND.", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                if (webe.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader sr = new StreamReader(webe.Response.GetResponseStream()))
                    {
                        responseDetail = sr.ReadToEnd();

                    }
                    // The server's error body replaces the exception message only when it is
                    // non-empty.
                    if (!String.IsNullOrEmpty(responseDetail))
                    {
                        responseText = responseDetail;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The test flag switches to an address built from the literal held in LegacyIP; otherwise
        /// the fixed legacy host is used.
        /// </summary>
        private static bool SendToWebLegacyRKI(bool isTest, string postData, ref string responseText)
        {
            string LegacyIP = "173.59.107.205";
            string urlEntry = "https://oldrki.items-usa.com";
            if (isTest)
            {
                urlEntry = "https://" + LegacyIP + "/RKWT6/RKWT6.dll";
            }

            return SubmitPostData(urlEntry, postData, ref responseText);
        }

        /// <summary>
        /// Chooses the test or live device endpoint and copies it into postIP before posting. The
        /// caller therefore knows the target even when the request fails.
        /// </summary>
        private static bool ProcessSymmetricRKI(bool isTest, string postData, ref string postIP, ref string responseText)
        {
            string urlEntry = @"https://ioid-device.id.tech/RKWT8/RKWT8.DLL";
            if (!isTest)
            {
                urlEntry = @"https://rki-device.id.tech/RKWT8/RKWT8.DLL";
            }
            postIP = urlEntry;
            return SubmitPostData(urlEntry, postData, ref responseText);
        }

        /// <summary>
        /// Identical to ProcessSymmetricRKI except that it targets the RKWT10 path on the same two
        /// hosts.
        /// </summary>
        private static bool ProcessSymmetricRKIQA(bool isTest, string postData, ref string postIP, ref string responseText)
        {
            string urlEntry = @"https://ioid-device.id.tech/RKWT10/RKWT10.DLL";
            if (!isTest)
            {
                urlEntry = @"https://rki-device.id.tech/RKWT10/RKWT10.DLL";
            }
            postIP = urlEntry;
            return SubmitPostData(urlEntry, postData, ref responseText);
        }

        /// <summary>
        /// Uses the same two endpoints as ProcessSymmetricRKI but does not report the chosen
        /// address back to the caller.
        /// </summary>
        private static bool PostRKICALE(bool IsTest, string postData, ref string responseText)
        {
            string urlEntry = @"https://ioid-device.id.tech/RKWT8/RKWT8.DLL";
            if (!IsTest)
            {
                urlEntry = @"https://rki-device.id.tech/RKWT8/RKWT8.DLL";
            }
            return SubmitPostData(urlEntry, postData, ref responseText);
        }
    }
}
