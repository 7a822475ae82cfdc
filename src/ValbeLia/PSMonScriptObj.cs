/*
 * Holds one monitor script run's settings, read from an XML archive, and the calls a PowerShell
 * script makes back to the service. The constructor hands the archive to Serialize, which fills
 * the private fields and Var0 to Var9; read-only properties expose them, and the Target* members
 * gate the target account by bits in m_iAllowCredsAccess. Most methods create a fresh
 * ReqRespDNClient.Request, build a small tag-delimited request string and send it with one of the
 * RID constants. Failures go to RecordErrMsg, and extra trace lines appear when bDebugging is set.
 * alertState, Details, FireActions and multiResults are only stored on the object, and the
 * credential-object members need m_pContext assigned first.
 */
using System;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;
using System.Security;

namespace ValbeLia
{
    /// <summary>
    /// A single instance is built per script run from its vars archive; the public fields are both
    /// inputs read by the script and outputs it sets, so one instance should not be shared between
    /// runs.
    /// </summary>
    public class PSMonScriptObj
    {
        #region RID_CONSTS
        /// <summary>
        /// Request IDs passed as the first argument to SendRequest; each one selects the service
        /// operation that a method asks for, and the numbers must match what the service expects.
        /// </summary>
        const int RID_RUN_MONITOR = 1;
        const int RID_PING_HOST = 6;
        const int RID_CLIENT_LOGIN = 30;
        const int RID_SECURE_PING_HOST = 32;
        const int RID_DATA_EXCHANGE_PUT = 34;
        const int RID_DATA_EXCHANGE_GET = 35;
        const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        const int RID_GET_MONITOR_STATUS = 202;
        const int RID_SEND_DEVICE_PROPS = 232;
        const int RID_PS_GETSTATID = 248;
        const int RID_PS_RECORDSTAT = 249;
        const int RID_PS_GETSCRIPTDATA = 250;
        const int RID_PS_STORESCRIPTDATA = 251;
        const int RID_SEND_EMAIL = 252;
        const int RID_GET_CUSTOM_PROP = 278;
        const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        const int RID_SET_CUSTOM_PROP = 325;
        const int RID_TO_LOG = 350;
        const int RID_RUN_ACTION = 383;
        const int RID_SET_MONITOR_STATUS = 412;
        const int RID_GET_CREDENTIALS_FOR_SCRIPT = 534;
        const int RID_GET_CREDENTIALS_OBJ_FOR_SCRIPT = 570;
        #endregion


        // Support for PowerShell set-up
        public bool FireActions;
        /// <summary>
        /// The fields in this group are plain public fields with defaults, so whoever hosts the
        /// script can set them directly.
        /// </summary>
        public bool IgnoreScriptErrors = false;
        /// <summary>
        /// Bit flags read from the "AC" archive entry: a value of 1 exposes the plain TargetDomain,
        /// TargetUsername and TargetPassword, and 2 allows TargetCredentials to build a credential
        /// object, so 3 allows both and 0 allows neither.
        /// </summary>
        public uint m_iAllowCredsAccess = 0;
        /// <summary>
        /// Set to true by Serialize only when SKIPIMPERSONATE is exactly 1; any other value leaves
        /// it false.
        /// </summary>
        public bool m_bSkipImpersonate = false;

        // object used in setting degug flag
        public bool bDebugging = false; 

        /// <summary>
        /// Needed by GetCredentialsObj and TargetCredentials to build a PSCredential; while it is
        /// null both return null even when the username and password are present.
        /// </summary>
        public PowerShellContext m_pContext;

        //values to pass to/from service
        private string m_compName;
        private string m_alias;
        private uint m_compID = 0;
        private uint m_monID = 0;
        private string m_groupPath;
        private string m_monTitle;
        /// <summary>
        /// The "MightBeBlank" fields hold the USER, DOMAIN and PASSWORD entries as read, possibly
        /// empty; the public view of them is filtered by m_iAllowCredsAccess.
        /// </summary>
        private string m_userDomainMightBeBlank;
        private string m_userNameMightBeBlank;
        private string m_userPasswordMightBeBlank;
        /// <summary>
        /// Kept unchanged from the constructor argument; only the private VarsXML property reads it
        /// back.
        /// </summary>
        private string m_varsXML;
        private string m_script;

        /// <summary>
        /// Written by SetMonitorStatus, which stores only 1, 2 or 18, or set directly by the script
        /// since the field is public.
        /// </summary>
        public int alertState;          //state of the monitor to set.  1-OK 2-ALERT 3-ERROR  6-DISABLED
        public string Details = "";     //var to hold the status message of the monitor

        // Monitor multi-results (these will get logged simultaneously)
        public class MonitorMultiResults
        {
            /// <summary>
            /// Each entry copies FireActions and Details as they were when ReportResults ran, plus
            /// the item label given to that call.
            /// </summary>
            public bool FireActions;
            public string Details = "";     //var to hold the status message of the monitor
            public string Item = "";        //var for holding an identifier string for the item you're logging
        };

        // Additional Variables to reference other monitor data
        public string Var0 = "";
        public string Var1 = "";
        public string Var2 = "";
        public string Var3 = "";
        public string Var4 = "";
        public string Var5 = "";
        public string Var6 = "";
        public string Var7 = "";
        public string Var8 = "";
        public string Var9 = "";

        // Multi-object results
        public List<MonitorMultiResults> multiResults = new List<MonitorMultiResults>();

        public object GetCredentialsObj(string serverNameOrKey, CredType ct)
        {
            string sUser = "";
            string sDomain = "";
            string sPass = "";

            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            // Trace only; the key and type are logged, the password never is.
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Requesting Creds for {serverNameOrKey}, type={ct.ToString()}");
            }
            string sData = "";

            // Request the username and password from Service
            if (!dcHandler.SendRequest(RID_GET_CREDENTIALS_OBJ_FOR_SCRIPT,
                $"<KEY>{serverNameOrKey}</KEY><CTYPE>{ct.ToString()}</CTYPE>",
                ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Can't Retrieve Creds Obj RETURN CODE:{iReturnCode}]");
                return null;
            }

            // A request that was sent but not answered with S_SUCCESS is treated the same as a
            // failed send.
            if (iReturnCode != ReqRespDNClient.Request.rrCode.S_SUCCESS)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Can't Retrieve Creds Obj RETURN CODE:{iReturnCode}]");
                return null;
            }

            //Open the data object
            ReqRespDNClient.XMLArchive arch = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamREAD);
            // The reply is an XML archive whose entries U, D and P carry the username, domain and
            // password; any missing entry defaults to an empty string.
            arch.SetXML(sData);

            //Read the Arch
            arch.ReadFromArchive("U", ref sUser, "");
            arch.ReadFromArchive("D", ref sDomain, "");
            arch.ReadFromArchive("P", ref sPass, "");

            // The domain is checked before the username, so the empty-username test below sees the
            // already combined name.
            if (sDomain.Length > 0)
            {
                sUser = $"{sDomain}\\{sUser}";
            }
            if (sUser.Length == 0)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Creds have empty username so returning null from GetCredentialsObj");
                return null;
            }
            if (sPass.Length == 0)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Creds have empty password so returning null from GetCredentialsObj");
                return null;
            }

            // Create Credential from Username and Password
            SecureString ss = new SecureString();
            // The password is copied one character at a time into a SecureString, because the
            // credential is built from a SecureString rather than a plain string.
            foreach (char c in sPass)
            {
                ss.AppendChar(c);
            }

            if (m_pContext != null) {
                return m_pContext.CreatePSCredential(sUser, ss);
            }

            return null;
        }

        /// <summary>
        /// Same service lookup as GetCredentialsObj but with a different request ID, returning the
        /// raw strings through out parameters. The domain is not joined to the username and empty
        /// values are not rejected. Returns true only after a successful send with S_SUCCESS; on
        /// false all three outputs are still the empty strings set at the top.
        /// </summary>
        public bool GetCredentials(string serverNameOrKey, CredType ct, out string username, out string domainOrInformation, out string password)
        {
            // Out parameters must be assigned before any early return, so they start empty here.
            username = "";
            domainOrInformation = "";
            password = "";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Requesting Creds for {serverNameOrKey}, type={ct.ToString()}");
            }
            string sData = "";

            // Request the username and password from Service
            if (!dcHandler.SendRequest(RID_GET_CREDENTIALS_FOR_SCRIPT,
                $"<KEY>{serverNameOrKey}</KEY><CTYPE>{ct.ToString()}</CTYPE>",
                ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Can't Retrieve Creds RETURN CODE:{iReturnCode}]");
                return false;
            }

            if (iReturnCode != ReqRespDNClient.Request.rrCode.S_SUCCESS)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Can't Retrieve Creds RETURN CODE:{iReturnCode}]");
                return false;
            }

            //Open the data object
            ReqRespDNClient.XMLArchive arch = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(sData);

            //Read the Arch
            arch.ReadFromArchive("U", ref username, "");
            arch.ReadFromArchive("D", ref domainOrInformation, "");
            arch.ReadFromArchive("P", ref password, "");
            return true;
        }

        /// <summary>
        /// Stores the debug flag and the raw archive text, then parses the archive into the fields
        /// through Serialize. The receipt log line is written whether or not debugging is on, so
        /// every script run leaves the monitor and machine IDs in the log.
        /// </summary>
        public PSMonScriptObj(bool bDeg, string varsArchiveXML)
        {
            bDebugging = bDeg;
            m_varsXML = varsArchiveXML;
            ReqRespDNClient.XMLArchive arch = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(varsArchiveXML);
            Serialize(arch);

            ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptMonitor",
                $"Received script for monitor MID {m_monID}, CID {m_compID}");
        }

        /// <summary>
        /// Reads the archive entries in a fixed order, each with a default of empty string or 0
        /// when missing. VAR entries are read by index up to VARCOUNT; an index of 10 or more is
        /// read but kept nowhere, since the switch only has cases 0 to 9. For example, VARCOUNT 3
        /// fills Var0 to Var2 from VAR0, VAR1 and VAR2 and leaves the rest empty.
        /// </summary>
        private void Serialize(ReqRespDNClient.XMLArchive arch)
        {
            // SKIPIMPERSONATE is read as a number into this local and only turned into
            // m_bSkipImpersonate at the end.
            uint iSkipBool = 0;
            arch.ReadFromArchive("SCRIPT", ref m_script, "");
            arch.ReadFromArchive("MONID", ref m_monID, 0);
            arch.ReadFromArchive("COMPUTER", ref m_compName, "");
            arch.ReadFromArchive("MACHINEID", ref m_compID, 0);
            arch.ReadFromArchive("USER", ref m_userNameMightBeBlank, "");
            arch.ReadFromArchive("DOMAIN", ref m_userDomainMightBeBlank, "");
            arch.ReadFromArchive("PASSWORD", ref m_userPasswordMightBeBlank, "");
            arch.ReadFromArchive("GROUPPATH", ref m_groupPath, "");
            arch.ReadFromArchive("MONTITLE", ref m_monTitle, "");
            arch.ReadFromArchive("AC", ref m_iAllowCredsAccess, 0);
            arch.ReadFromArchive("SKIPIMPERSONATE", ref iSkipBool, 0);
            uint iVarCount = 0;
            arch.ReadFromArchive("VARCOUNT", ref iVarCount, 0);
            for (uint i = 0; i < iVarCount; i++)
            {
                string sVar = "";
                arch.ReadFromArchive($"VAR{i}", ref sVar, "");
                switch (i)
                {
                    case 0: Var0 = sVar; break;
                    case 1: Var1 = sVar; break;
                    case 2: Var2 = sVar; break;
                    case 3: Var3 = sVar; break;
                    case 4: Var4 = sVar; break;
                    case 5: Var5 = sVar; break;
                    case 6: Var6 = sVar; break;
                    case 7: Var7 = sVar; break;
                    case 8: Var8 = sVar; break;
                    case 9: Var9 = sVar; break;
                }
            }
            arch.ReadFromArchive("ALIAS", ref m_alias, "");
            //If the skipBool is true, then don't impersonate
            if (iSkipBool == 1)
            {
                m_bSkipImpersonate = true;
            }
        }

        /// <summary>
        /// Read-only views of values parsed by Serialize; MonitorTitle and MonTitle both return
        /// m_monTitle.
        /// </summary>
        public string ComputerName => m_compName;
        public string ComputerAlias => m_alias;
        public UInt32 MachineID => m_compID;
        public UInt32 MonID => m_monID;
        public string GroupPath => m_groupPath;
        public string MonitorTitle => m_monTitle;
        public string MonTitle => m_monTitle;

        /// <summary>
        /// When bit 1 of m_iAllowCredsAccess is clear these three return the literal "Not
        /// Available" rather than an empty string, so a caller cannot tell a blocked value from one
        /// that is really set to that text.
        /// </summary>
        public string TargetDomain => ((m_iAllowCredsAccess & 1) != 0) ? m_userDomainMightBeBlank : "Not Available";
        public string TargetUsername => ((m_iAllowCredsAccess & 1) != 0) ? m_userNameMightBeBlank : "Not Available";
        public string TargetPassword => ((m_iAllowCredsAccess & 1) != 0) ? m_userPasswordMightBeBlank : "Not Available";
        public override string ToString()
        {
            // For example, computer "HOST1" and title "Disk" give
            // "Server=HOST1:MonitorTitle=Disk".
            return $"Server={m_compName}:MonitorTitle={m_monTitle}";
        }

        public object TargetCredentials
        {
            get {
                if ((m_iAllowCredsAccess & 2) == 0) {
                    return null;
                }
                string sUser = m_userNameMightBeBlank;
                if (m_userDomainMightBeBlank.Length > 0) {
                    sUser = $"{m_userDomainMightBeBlank}\\{m_userNameMightBeBlank}";
                }
                if (sUser.Length == 0) {
                    ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Creds have empty username so returning null from TargetCredentials");
                    return null;
                }
                if (m_userPasswordMightBeBlank.Length == 0)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Creds have empty password so returning null from TargetCredentials");
                    return null;
                }

                // Create Credential from Username and Password
                SecureString ss = new SecureString();
                foreach (char c in m_userPasswordMightBeBlank)
                {
                    ss.AppendChar(c);
                }

                if (m_pContext != null) {
                    return m_pContext.CreatePSCredential(sUser, ss);
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the archive text exactly as the constructor received it.
        /// </summary>
        private string VarsXML => m_varsXML;

        public string Script => m_script;
        /// <summary>
        /// Overwrites the script text that the Script property returns; nothing else in this class
        /// depends on it.
        /// </summary>
        public void InternalReplaceScript(string s)
        {
            m_script = s;
        }
        #region msstatuscodes
        /// <summary>
        /// Numeric values are fixed: SetMonitorStatus and ChangeMonitorStatus pass them on as
        /// integers, and GetMonitorStatus casts the service's number straight back to this enum.
        /// </summary>
        public enum MonitorStatusCodes : int
        {
            msUNKNOWN = 0,
            msOK = 1,
            msALERT = 2,
            msERROR = 3,
            msDISABLED = 6,
            msALERT_GREEN = 17,
            msALERT_RED = 18
        };
        #endregion

        #region msenums
        /// <summary>
        /// Each enum value is also exposed as an instance property, so code holding only the object
        /// can reach the codes without naming the enum type.
        /// </summary>
        public MonitorStatusCodes msOK => MonitorStatusCodes.msOK;
        public MonitorStatusCodes msALERT => MonitorStatusCodes.msALERT;
        public MonitorStatusCodes msERROR => MonitorStatusCodes.msERROR;
        public MonitorStatusCodes msUNKNOWN => MonitorStatusCodes.msUNKNOWN;
        public MonitorStatusCodes msDISABLED => MonitorStatusCodes.msDISABLED;
        public MonitorStatusCodes msALERT_GREEN => MonitorStatusCodes.msALERT_GREEN;
        public MonitorStatusCodes msALERT_RED => MonitorStatusCodes.msALERT_RED;
        #endregion
        #region SetMonitorStatus
        /// <summary>
        /// Reduces any status to one of three values in alertState. msOK and msALERT_GREEN store 1;
        /// msERROR and msALERT_RED store 18; msALERT and every other value, including msUNKNOWN and
        /// msDISABLED, store 2. So SetMonitorStatus(msDISABLED) leaves alertState at 2, not 6.
        /// Nothing is sent to the service here.
        /// </summary>
        public void SetMonitorStatus(MonitorStatusCodes monState)
        {
            switch (monState)
            {
                case MonitorStatusCodes.msOK:
                case MonitorStatusCodes.msALERT_GREEN:
                    alertState = Convert.ToInt16(MonitorStatusCodes.msOK);
                    break;
                case MonitorStatusCodes.msERROR:
                case MonitorStatusCodes.msALERT_RED:
                    alertState = Convert.ToInt16(MonitorStatusCodes.msALERT_RED);
                    break;
                case MonitorStatusCodes.msALERT:
                default:
                    alertState = Convert.ToInt16(MonitorStatusCodes.msALERT);
                    break;
            }
        }
        #endregion

        #region GetStatID
        /// <summary>
        /// Asks the service for the ID of a named statistic for this monitor and unit, and returns
        /// it as a number. The reply is prefixed with "0" before conversion, so an empty reply
        /// gives 0 and "42" becomes "042", which is 42. A reply that is not digits makes
        /// Convert.ToUInt32 throw FormatException.
        /// </summary>
        public UInt32 GetStatID(string name, int unit = 0)
        {
            // Starts as "0" so the trace line before the request shows a placeholder; SendRequest
            // replaces it with the reply.
            string sResult = "0";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Requesting STATID [MONID:{MonID}; NAME:{name}; STATID:{sResult}]");
            }
            // Failure is only logged, not thrown; the method still goes on to convert whatever
            // sResult holds afterwards.
            if (!dcHandler.SendRequest(RID_PS_GETSTATID, $"<MONID>{MonID}</MONID><STATNAME>{name}</STATNAME><UNIT>{unit}</UNIT>", ref sResult, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Can't Retrieve STATID [MONID:{MonID}; NAME:{name}; UNIT: {unit}; STATID:{sResult}; RETURN CODE:{iReturnCode}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Retrieved STATID [MONID:{MonID}; NAME:{name}; STATID:{sResult}; UNIT: {unit}; RETURN CODE:{iReturnCode}]");
            }
            return Convert.ToUInt32("0" + sResult);
        }
        #endregion
        #region RecordStat
        /// <summary>
        /// Sends one value for a statistic ID, normally one returned by GetStatID. The float is
        /// written with seven decimals, so 1.5 is sent as "1.5000000". Failure is only logged, and
        /// the caller is not told.
        /// </summary>
        public void RecordStat(UInt32 statID, float objectValue)
        {
            string sData = "";
            //log the id/names into the DB for future reference.
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sending Data from RecordStat [MONID:{MonID}; STATID:{statID}]");
            }
            // ToString("F7") uses the current culture, so the decimal separator in the request
            // follows the culture the process runs under.
            string sReq = $"<STATID>{Convert.ToString(statID)}</STATID><VAL>{objectValue.ToString("F7")}</VAL>";

            if (!dcHandler.SendRequest(RID_PS_RECORDSTAT, sReq, ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Send Data from RecordStat. [MONID:{MonID}; STATID:{statID}; RETURN CODE:{iReturnCode}]");
            }
            else
            {
                if (bDebugging)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sent Data from RecordStat. [MONID:{MonID}; STATID:{statID}; RETURN CODE:{iReturnCode}]");
                }
            }
        }
        #endregion
        #region GetValue
        /// <summary>
        /// Reads a value stored earlier for this monitor by name, through the StoreValue path, and
        /// returns the reply text. On failure it returns whatever sData holds after the call, which
        /// starts as an empty string.
        /// </summary>
        public string GetValue(string name)
        {
            string sData = "";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Getting Stored Value for GetValue. [MONID:{MonID}; NAME:{name}; DATA:{sData}]");
            }
            if (!dcHandler.SendRequest(RID_PS_GETSCRIPTDATA, $"<MONID>{MonID}</MONID><NAME>{name}</NAME>", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Get Stored Value for GetValue. [MONID:{MonID}; NAME:{name}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Received Stored Value for GetValue. [MONID:{MonID}; NAME:{name}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            return sData;
        }
        #endregion
        #region setComputerCustomPropByID        
        /// <summary>
        /// Sets a custom property on a computer; a computerID of 0 means this run's machine, taken
        /// from m_compID. The TYPE tag is fixed to "C" and the value is placed into the request as
        /// given. Failure is only logged.
        /// </summary>
        public void SetComputerCustomPropByID(int computerID, string propName, string propVal)
        {
            string sData = "";
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            if (computerID == 0)
            {
                computerID = (int)m_compID;
            }
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Setting Custom Value for CustomProp. [CID:{computerID}; NAME:{propName}; DATA:{sData}]");
            }
            string sReq = $"<TYPE>C</TYPE><ID>{computerID}</ID><NAME>{propName}</NAME><VAL>{propVal}</VAL>";
            if (!dcHandler.SendRequest(RID_SET_CUSTOM_PROP, sReq, ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Set Custom Value for CustomProp. [CID:{computerID}; NAME:{propName}; VAL:{propVal}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Received Custom Value for CustomProp. [CID:{computerID}; NAME:{propName}; DATA:{sData}]");
            }
        }
        #endregion
        #region ChangeMonitorStatus        
        /// <summary>
        /// Asks the service to set another monitor's status and text; a monitorID of 0 means this
        /// run's own monitor. This run's title and ID are sent as CALLER and CALLERID, and the
        /// status enum goes as its integer, so msALERT is sent as 2. Unlike SetMonitorStatus, the
        /// status code is sent unmapped.
        /// </summary>
        public void ChangeMonitorStatus(int monitorID, MonitorStatusCodes monStatus, string statusText)
        {
            string sData = "";
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            if (monitorID == 0)
            {
                monitorID = (int)m_monID;
            }
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Setting Status for Monitor. [MONID:{monitorID}; STATUS:{Convert.ToInt16(monStatus)}; DATA:{sData}]");
            }
            if (!dcHandler.SendRequest(RID_SET_MONITOR_STATUS, $"<MID>{monitorID}</MID><STAT>{Convert.ToInt16(monStatus)}</STAT><DESC>{statusText}</DESC><CALLER>{m_monTitle}</CALLER><CALLERID>{m_monID}</CALLERID>", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Set Status for Monitor. [MONID:{monitorID}; STATUS:{Convert.ToInt16(monStatus)}; STATUSTEXT:{statusText}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Received Status for Monitor. [MONID:{monitorID}; STATUS:{Convert.ToInt16(monStatus)}; DATA:{sData}]");
            }
        }
        #endregion
        #region CustomProp
        /// <summary>
        /// Reads a named custom property using this monitor's ID as the OID, with OT fixed to 1. It
        /// returns the reply text, or on failure whatever sData holds, which starts empty.
        /// </summary>
        public string CustomProp(string name)
        {
            string sData = "";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Getting Custom Value for CustomProp. [MONID:{MonID}; NAME:{name}; DATA:{sData}]");
            }
            if (!dcHandler.SendRequest(RID_GET_CUSTOM_PROP, $"<OID>{MonID}</OID><OT>1</OT><NAME>{name}</NAME>", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Get Custom Value for CustomProp. [MONID:{MonID}; NAME:{name}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Received Custom Value for CustomProp. [MONID:{MonID}; NAME:{name}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            return sData;
        }
        #endregion

        #region ReportResults
        /// <summary>
        /// Snapshots the current Details and FireActions into a new multiResults entry tagged with
        /// item. Because the values are copied when the call is made, the script can change Details
        /// afterwards and call again to add another entry. For example, two calls with items "C:"
        /// and "D:" leave two entries, each with the Details it had at its own call.
        /// </summary>
        public void ReportResults(string item = "")
        {
            MonitorMultiResults MMR = new MonitorMultiResults
            {
                Details = this.Details,
                FireActions = this.FireActions,
                Item = item
            };

            multiResults.Add(MMR);
        }
        #endregion

        #region InventoryValue        
        /// <summary>
        /// Reads an inventory property by ID for a computer; a computerID of 0 means this run's
        /// machine. It returns the reply text, or on failure whatever sData holds after the call.
        /// </summary>
        public string InventoryValue(uint propertyID, uint computerID = 0)
        {
            string sData = "";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (computerID == 0)
            {
                computerID = m_compID;
            }
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Getting Inventory Value. [PropID:{propertyID}; CompID:{computerID}]");
            }
            if (!dcHandler.SendRequest(RID_SIMPLE_GET_PROP_FOR_SERVER, $"<PID>{propertyID}</PID><CID>{computerID}</CID>", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Get Inventory Value. [PropID:{propertyID}; CompID:{computerID}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Received Inventory Value. [PropID:{propertyID}; CompID:{computerID}; RETURN CODE:{iReturnCode}; DATA:{sData}]");
            }
            return sData;
        }
        #endregion
        #region RunMonitor        
        /// <summary>
        /// Asks the service to run another monitor by ID. The start is always logged, even when
        /// debugging is off; only a failed send is logged after that, and nothing is returned to
        /// the caller.
        /// </summary>
        public void RunMonitor(uint monitorID)
        {
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Starting monitor {monitorID} from script");
            string sData = "";
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (!dcHandler.SendRequest(RID_RUN_MONITOR, $"<MonitorID>{monitorID}</MonitorID>", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Monitor {monitorID} failed to run.  Return code: {iReturnCode}");
            }
        }
        #endregion
        #region SendMail        
        /// <summary>
        /// Passes the addresses, subject and body to the service in one request; only the addresses
        /// appear in the log lines. Failure is only logged.
        /// </summary>
        public void SendMail(string toAddress, string fromAddress, string emailSubject, string emailBody)
        {
            string sData = "";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sending Email Information. [TO:{toAddress}; FROM:{fromAddress}]");
            }
            if (!dcHandler.SendRequest(RID_SEND_EMAIL, $"<TO>{toAddress}</TO><FROM>{fromAddress}</FROM><SUBJECT>{emailSubject}</SUBJECT><BODY>{emailBody}</BODY>", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Send Email Information to the service from SendMail (mon). [TO:{toAddress}; FROM:{fromAddress}; RETURN CODE:{iReturnCode.ToString()}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sent Email Information to the service from SendMail (mon). [TO:{toAddress}; FROM:{fromAddress}; RETURN CODE:{iReturnCode.ToString()}]");
            }
        }
        #endregion

        #region StoreValue        
        /// <summary>
        /// Saves a named value for this monitor so that a later GetValue with the same name can
        /// read it back; failure is only logged.
        /// </summary>
        public void StoreValue(string name, string value)
        {
            string sData = "";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sending StoreValue to Service. [MONID:{MonID}; NAME:{name}]");
            }
            if (!dcHandler.SendRequest(RID_PS_STORESCRIPTDATA, $"<MONID>{MonID}</MONID><NAME>{name}</NAME><VAL>{value}</VAL> ", ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to Send StoreValue to Service. [MONID:{MonID}; NAME:{name}; RETURN CODE:{iReturnCode}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sent StoreValue to Service. [MONID:{MonID}; NAME:{name}; RETURN CODE:{iReturnCode}]");
            }
        }
        #endregion


        #region GetMonitorStatus
        /// <summary>
        /// Asks the service for the status of a monitor given by computer name, monitor title and
        /// type number, and returns msUNKNOWN if the send fails or the reply holds no complete STAT
        /// element. The request is built as an XML archive rather than plain tags, with OSGuess
        /// always empty.
        /// </summary>
        public MonitorStatusCodes GetMonitorStatus(string computerName, string monitorName, int value)
        {
            string sData = "";
            MonitorStatusCodes stat = MonitorStatusCodes.msUNKNOWN;
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode iReturnCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            ReqRespDNClient.XMLArchive arch = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);
            arch.WriteToArchive("OC", computerName);
            arch.WriteToArchive("OSGuess", "");
            arch.WriteToArchive("MT", monitorName);
            arch.WriteToArchive("MTy", Convert.ToString(value), "eMonitorType");
            if (!dcHandler.SendRequest(RID_GET_MONITOR_STATUS, arch.GetXML(), ref sData, ref iReturnCode, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to send value to the service to save.");
            }
            else
            {
                string startTag = "<STAT>";
                string endTag = "</STAT>";
                string strVal = "";
                int statPos = sData.IndexOf(startTag);
                // Both tags must be present, with the end tag after the start tag, before any
                // substring is taken; otherwise stat stays msUNKNOWN.
                if (-1 != statPos && -1 != sData.IndexOf(endTag, statPos))  // without a status the status stays unknown
                {
                    // Everything after "<STAT>" is kept, then cut at the first "</STAT>". For
                    // example, "<STAT>2</STAT>" gives "2", then "02", then 2, which is msALERT. An
                    // empty element gives "0", which is msUNKNOWN. A number with no matching enum
                    // member is still cast and returned as that raw value.
                    strVal = sData.Substring((statPos + startTag.Length));
                    stat = (MonitorStatusCodes)Convert.ToUInt16("0" + strVal.Substring(0, strVal.IndexOf(endTag)));
                }
            }
            return stat;
        }
        #endregion

        #region ToLog
        /// <summary>
        /// Sends the text to the service log with a "MONITOR_SCRIPT_LOG: " prefix. The send happens
        /// whether or not debugging is on; only the confirmation line depends on bDebugging.
        /// </summary>
        public void ToLog(string value)
        {
            string sData = "";
            string sendMessage = $"MONITOR_SCRIPT_LOG: {value}";
            ReqRespDNClient.Request dcHandler = new ReqRespDNClient.Request();
            ReqRespDNClient.Request.rrCode rc = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (!dcHandler.SendRequest(RID_TO_LOG, $"<MSG>{sendMessage}</MSG>", ref sData, ref rc, true, "PSMonScriptObj"))
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Failed to send Monitor ToLog to Service. [MONID:{MonID}; RETURN CODE:{rc}]");
            }
            else if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("PSMonScriptObj", $"Sent Monitor ToLog to Service. [MONID:{MonID}; RETURN CODE:{rc}]");
            }
        }
        #endregion


        /// <summary>
        /// Gets the monitor list from APICalls.CreateMonitorList for a computer ID, defaulting to
        /// this run's MachineID when -1 is passed. This run's ComputerName is always passed along
        /// with the ID.
        /// </summary>
        public Hashtable GetMonitorList(int compID = -1)
        {
            Hashtable monList = new Hashtable();
            //Note: If you are calling this combined with GetServerList, you don't want ComputerName.  It will attempt to find what
            //your monitor status was for the first server in the list if you specify ComputerName.  Thus the compID
            //parameter, since the other one might result in an exception, or at least erroneous results
            if (compID == -1)
            {
                compID = Convert.ToInt32(this.MachineID);
            }
            // Any exception is turned into a one-entry Hashtable whose key is the exception
            // message and whose value is null, so the caller always gets a table back and must
            // check the values to tell an error from real data.
            try
            {
                APICalls ac = new APICalls();
                monList = ac.CreateMonitorList(compID, this.ComputerName);
            }
            catch (Exception ex)
            {
                monList.Add(ex.Message, null);
            }
            return monList;
        }

        /// <summary>
        /// Gets the server list from APICalls.CreateServerList. A value of -1 for either groupID or
        /// includeChildGroups becomes 0 before the call, so calling with no arguments passes group
        /// 0 with no child groups. Exceptions are folded into the returned table the same way as in
        /// GetMonitorList.
        /// </summary>
        public Hashtable GetServerList(int groupID = -1, int includeChildGroups = -1)
        {
            Hashtable serverList = new Hashtable();
            if (groupID == -1)
            {
                groupID = 0;
            }
            if (includeChildGroups == -1)
            {
                includeChildGroups = 0;
            }
            try
            {
                APICalls ac = new APICalls();
                serverList = ac.CreateServerList(groupID, includeChildGroups, ComputerName);
            }
            catch (Exception ex)
            {
                serverList.Add(ex.Message, null);
            }
            return serverList;
        }
    }
}
