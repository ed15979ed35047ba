/*
 * Runs a remote key injection exchange for one device by alternating calls to web services with
 * Vivo commands sent through the shared device controller. A request built from the serial number
 * and the two key strings goes to the web PKI service. Its reply supplies a KCV and device data
 * that are sent with command 02. Commands 03, 04 and 0B follow, built from replies or from the
 * command builders. After each device command its reply is forwarded to a web service. Every step
 * appends a line to strOutputLog and returns NAK on its first failure. rkmsBB is cleared at the
 * start and is filled only when the final web reply is the retry text.
 */
using IDTechSDK;
using IDTechPKI;
using RKIUtility;
using System;

namespace RKIWeb
{
	public partial class API
   	{		
		/// <summary>
		/// Returns only DO_SUCCESS or NAK. Device and builder codes are written to strOutputLog as
		/// four hex digits and are not returned. strOutputLog is appended to and never reset, so
		/// the caller's earlier text is kept.
		/// </summary>
		private static RETURN_CODE ProcessRKI_IDG2_URL(bool isTest, bool isMfg, string serialnum,
	                                                string stringCSK, string stringCEK, 
	                                                ref string rkmsBB, ref string strOutputLog, ref string webURL)
		{		
			RKIUtility.RKI rki = new RKIUtility.RKI();
			
		 	// Fixed hex string handed to both command builders through Response_EK. It is never
		 	// put in a web request.
		 	string eoaPK = "3059301306072A8648CE3D020106082A8648CE3D03010703420004B16D7275508996DFC0F828B72B40EC2D3BD099019F4C80E7C540E59F7DF04B935DE362C7E097907EA3C2390BAD4C09ACA20C4C81336A1B93E35E3FF340A4B";

		    RETURN_CODE rt;
            
            string Response_EK = eoaPK;
            string DeviceData = "";
            string Response_BDK_KCV = "";
            byte[] Request_KeyInfo;
			byte[] Response_ACK = new byte[2]; 			
			byte[] Response_KSR = null;
		    string Plaintext = "";	   
		    rkmsBB = "";
	       	int tagfieldoffset = 0; 
	       	int tagfieldlength = 0;
	       	string storagekey_fieldlength = "";
	       	// The fields are joined as given, with no separators or length prefixes, so each value
	       	// must already be in the exact form the service reads.
	       	string[] tagfields = new string[] {"020202F2", serialnum, stringCSK, "010843", stringCEK};
	       	
         	string request_command = string.Concat(tagfields);
			
            string TR31 = "";
            
            bool retval = SendToWebPKIRKI(isTest,isMfg,request_command,ref Plaintext, ref webURL);
            if(retval == false) {
                strOutputLog = string.Concat(strOutputLog, Plaintext, "\r\n");
                return RETURN_CODE.RETURN_CODE_NAK;          
            }     
            
            // Each web reply is read as a four-character status followed by a payload, and "0000"
            // is the only status taken as success.
            string ok = Plaintext.Substring(0,4);
            if(ok != "0000") {
                strOutputLog = string.Concat(strOutputLog, Plaintext.Substring(4,Plaintext.Length - 4), "\r\n");
                strOutputLog = string.Concat(strOutputLog, "Generate Storage Key: Error \r\n");
                return RETURN_CODE.RETURN_CODE_NAK;             
            }                       
            tagfieldoffset = 4;	        
            // Only manufacturing replies carry a two-digit decimal length and a TR31 block after
            // the status. For example, "0000" + "12" + 12 characters of TR31 gives tagfieldoffset
            // = 4 + 12 + 2 = 18.
            if(isMfg == true) {
		         storagekey_fieldlength = Plaintext.Substring(tagfieldoffset, 2);
		         tagfieldlength = Int32.Parse(storagekey_fieldlength);
		         TR31 = Plaintext.Substring(tagfieldoffset + 2, tagfieldlength); 
		         tagfieldoffset = tagfieldoffset + tagfieldlength + 2;				          		          
            }
            
            strOutputLog = string.Concat(strOutputLog, "Generate Storage Key: Success \r\n");	        
            
            // Without isMfg the offset stays 4, so only the status is stripped.
            Plaintext = Plaintext.Substring(tagfieldoffset, Plaintext.Length - tagfieldoffset);
            // In the payload, characters 22–27 are the six-character KCV and everything from 28
            // onward is the hex data for the device.
            Response_BDK_KCV = Plaintext.Substring(22, 6);
            DeviceData = Plaintext.Substring(28, Plaintext.Length - 28);
            Request_KeyInfo = Common.getByteArray(DeviceData);
            int timeout = 30; 
            IDT_Device sc = IDT_Device.SharedController;
            
            // The command bytes 00 and 02 come from converting a two-character hex string and
            // taking its first byte.
            rt = sc.device_sendVivoCommandP2_ext(Common.getByteArray("00") [0], Common.getByteArray("02") [0], Request_KeyInfo,
                              ref Response_KSR, timeout, false, "");
            
            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {      
            	strOutputLog = string.Concat(strOutputLog, "Generate Storage Key: Error ", String.Format("0x{0:X4}", (ushort)rt), "\r\n");
                return RETURN_CODE.RETURN_CODE_NAK;  
            }    
             
            strOutputLog = string.Concat(strOutputLog, "Send Request KeyID to Device: Success \r\n");          
            if(isMfg == true) {
	            strOutputLog = string.Concat(strOutputLog, "Generate Storage Key: Success TR31: ", TR31, "\r\n");	        
            }                        
			
            DeviceData = "";
            // Builds the command for the second device call from the fixed key and the KCV taken
            // from the first web reply.
            rt = IDTechPKI.RKI.Create_KeyRequestCommandString (Response_EK, Response_BDK_KCV, ref DeviceData);
            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
	        {    
                strOutputLog = string.Concat(strOutputLog, "Retrieve Key Response: Error ", String.Format("0x{0:X4}", (ushort)rt), "\r\n");
		        return RETURN_CODE.RETURN_CODE_NAK;  
            }         
			
			Request_KeyInfo = Common.getByteArray(DeviceData);
            
            rt = sc.device_sendVivoCommandP2_ext(Common.getByteArray("00") [0], Common.getByteArray("03") [0], Request_KeyInfo,
                              ref Response_ACK, timeout, false, "");
            // The reply is converted before rt is checked, so on failure this value is discarded.
            DeviceData = Common.getHexStringFromBytes(Response_ACK).ToUpper();
            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {  
                strOutputLog = string.Concat(strOutputLog, "Retrieve Key Response: Error ", String.Format("0x{0:X4}", (ushort)rt), "\r\n");
                return RETURN_CODE.RETURN_CODE_NAK;  
            }            
             
            strOutputLog = string.Concat(strOutputLog, "Retrieve Key Response: Success \r\n");   
            // Sends the hex of the device's reply to the web PKI service, after the serial number.
            request_command = string.Concat("020702F7", serialnum, DeviceData);
            retval = SendToWebPKIRKI(isTest,isMfg,request_command,ref Plaintext, ref webURL);
            if(retval == false)            
            {
            	strOutputLog = string.Concat(strOutputLog, Plaintext);
                return RETURN_CODE.RETURN_CODE_NAK;  
            }
            
            ok = Plaintext.Substring(0,4);
            if(ok != "0000")
            {
            	strOutputLog = string.Concat(strOutputLog, Plaintext, "\r\n");
            	strOutputLog = string.Concat(strOutputLog, "Key Response Data requested via API: Error \r\n");
               	return RETURN_CODE.RETURN_CODE_NAK;  
            }

        	strOutputLog = string.Concat(strOutputLog, "Key Response Data requested via API: Success \r\n");
            timeout = 30;
            // This reply has no optional TR31 field, so the payload always starts at offset 4.
            Plaintext = Plaintext.Substring(4, Plaintext.Length - 4);
            // Response_BDK_KCV is overwritten here, so the verification command below uses the KCV
            // from this second reply, not the first.
            Response_BDK_KCV = Plaintext.Substring(22, 6);
            DeviceData = Plaintext.Substring(28, Plaintext.Length - 28);
            Request_KeyInfo = Common.getByteArray(DeviceData);
            
            rt = sc.device_sendVivoCommandP2_ext(Common.getByteArray("00") [0], Common.getByteArray("04") [0], Request_KeyInfo,
                              ref Response_ACK, timeout, false, "");

            if(rt == RETURN_CODE.RETURN_CODE_DO_SUCCESS)            
            {
            	strOutputLog = string.Concat(strOutputLog, "Send Key Response Data to Device: Success \r\n");
                DeviceData =  Common.getHexStringFromBytes(Response_ACK).ToUpper();                
            }
            else
            {
                strOutputLog = string.Concat(strOutputLog, "Send Key Response Data to Device: Error ", String.Format("0x{0:X4}", (ushort)rt), "\r\n");
           		return RETURN_CODE.RETURN_CODE_NAK;              
            }  
            
            DeviceData = "";
            // The verification command is built and sent to the device with command 0B. The reply
            // is then passed on to the web API.
            rt = IDTechPKI.RKI.Create_KeyVerificationCommandString(Response_EK, Response_BDK_KCV, ref DeviceData);
            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                strOutputLog = string.Concat(strOutputLog, "Request 128 Bit BDK KCV: Error ", String.Format("0x{0:X4}", (ushort)rt), "\r\n");
                return RETURN_CODE.RETURN_CODE_NAK;  
            }
            
	        Request_KeyInfo = Common.getByteArray(DeviceData);

			rt = sc.device_sendVivoCommandP2_ext(Common.getByteArray("00") [0], Common.getByteArray("0B") [0], Request_KeyInfo,
				              ref Response_ACK, timeout, false, "");

            if(rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)	        
	        {
                strOutputLog = string.Concat(strOutputLog, "Request 128 Bit BDK KCV: Error ", String.Format("0x{0:X4}", (ushort)rt), "\r\n");
                return RETURN_CODE.RETURN_CODE_NAK;
	        }
	               
	        strOutputLog = string.Concat(strOutputLog, "Request 128 Bit BDK KCV: Success \r\n");
            // Response_ACK is reused by commands 03, 04 and 0B, so at this point it holds the 0B
            // reply.
            DeviceData =  Common.getHexStringFromBytes(Response_ACK).ToUpper();           
            
            request_command = string.Concat("803C000000", serialnum, DeviceData);
            // Uses SendToWebAPI instead of the PKI call, and this call does not update webURL.
            retval = SendToWebAPI(isTest,isMfg,request_command,ref Plaintext);
            if(retval == false)  
            {
                strOutputLog = string.Concat(strOutputLog, Plaintext);
                return RETURN_CODE.RETURN_CODE_NAK;  
            }
            
            ok = Plaintext.Substring(0,4);
            // On "0000" the full reply is logged and rkmsBB stays empty.
            if(ok == "0000")
            {
                strOutputLog = string.Concat(strOutputLog, Plaintext, "\r\n");
                Plaintext = Plaintext.Substring(4, Plaintext.Length - 4);
                rkmsBB = ""; 
                
                // The result of EndSecureTask goes into rt, but this path returns DO_SUCCESS
                // whatever that result is.
                rt = UMFG.EndSecureTask(ref Plaintext);
                return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            }
            
            // Any reply other than the retry text, upper-cased like every reply, is treated as a
            // failure.
            if(Plaintext.Substring(4,17) != "ERROR: RETRY API ")
            {                       
                strOutputLog = string.Concat(strOutputLog, Plaintext, "\r\n");
                strOutputLog = string.Concat(strOutputLog, "Send BDK KSN and KCV to Web API: Error \r\n");
                return RETURN_CODE.RETURN_CODE_NAK;  
            }            
             
            // The retry reply is also treated as success, but here the caller gets a value back in
            // rkmsBB.
            Plaintext = Plaintext.Substring(4, Plaintext.Length - 4);
           
            // rkmsBB is the 64 characters at payload index 23, which is index 27 of the full reply
            // including its status.
            rkmsBB = Plaintext.Substring(23, 64);   
            rt = UMFG.EndSecureTask(ref Plaintext);            
            return RETURN_CODE.RETURN_CODE_DO_SUCCESS;										
		}
	}
}
