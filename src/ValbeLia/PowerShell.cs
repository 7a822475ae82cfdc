/*
 * Runs monitor and action scripts in a PowerShell 7 runspace and reports supported PowerShell
 * versions, all driven by command-line arguments and the server's data-exchange requests. Each
 * script handler fetches its script and data with RID_DATA_EXCHANGE_GET, builds a script object,
 * optionally impersonates a user, then hands off to RunPowerShellScriptMonitor or
 * RunPowerShellScriptAction. Both runners optionally pull Import-Module lines out of the script
 * through FindPSImportedModules, load those modules into the runspace, expose the script object as
 * a variable, invoke the pipeline and read its errors. Only the monitor path sends results back,
 * as an XML archive PUT under the original DEXID with "-RET" appended. The handlers set the shared
 * static debug flag before calling a runner, because the runners read it to decide on breadcrumb
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValbeLia
{
    internal class PowerShell
    {
        /// <summary>
        /// Shared debug switch read by both runners; the two script handlers copy their bDeg
        /// argument here before running, so a runner called on its own sees whatever value was last
        /// stored.
        /// </summary>
        private static bool bDebugging;

        // RID codes to send requests to the Response Provider
        private const int RID_PING_HOST = 6;
        private const int RID_CLIENT_LOGIN = 30;
        private const int RID_SECURE_PING_HOST = 32;
        private const int RID_DATA_EXCHANGE_PUT = 34;
        /// <summary>
        /// Of these codes, the methods in this class send only RID_DATA_EXCHANGE_PUT and
        /// RID_DATA_EXCHANGE_GET, pairing a DEXID slot name with a DATA payload.
        /// </summary>
        private const int RID_DATA_EXCHANGE_GET = 35;
        private const int RID_GET_LONG_RUNNING_TXN_RESULT = 40;
        private const int RID_GET_MONITOR_STATUS = 202;
        private const int RID_SEND_DEVICE_PROPS = 232;
        private const int RID_PS_GETSTATID = 248;
        private const int RID_PS_RECORDSTAT = 249;
        private const int RID_PS_GETSCRIPTDATA = 250;
        private const int RID_PS_STORESCRIPTDATA = 251;
        private const int RID_SEND_EMAIL = 252;
        private const int RID_GET_CUSTOM_PROP = 278;
        private const int RID_SIMPLE_GET_PROP_FOR_SERVER = 318;
        private const int RID_SET_CUSTOM_PROP = 325;
        private const int RID_TO_LOG = 350;
        private const int RID_RUN_ACTION = 383;
        private const int RID_SET_MONITOR_STATUS = 412;

        /// <summary>
        /// Pass-through to PowerShellLoader; the format of the returned version string is decided
        /// there and is sent on unchanged.
        /// </summary>
        public static string GetSupportedPowerShellVersions()
        {
            return PowerShellLoader.GetSupportedPowershellVersions();
        }

        // Report the supported PowerShell versions
        public static uint HandleGetSupportedPowershellVersions(CommandLine.Utility.Arguments cmdLine, bool bDebugging)
        {
            // DEXID names the exchange slot the server will read the version list from.
            string dexID = cmdLine["DEXID"];

            string psVersions = GetSupportedPowerShellVersions();
            string ret = "";
            ReqRespDNClient.Request.rrCode code = ReqRespDNClient.Request.rrCode.S_SUCCESS;

            ReqRespDNClient.Request.RecordErrMsg("HandleGetSupportedPowershellVersions", 
                $"Reporting available PowerShell versions: {psVersions}");

            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            // The result of SendRequest and the returned code are not checked here; the method
            // returns 0 whatever happens.
            req.SendRequest(
                RID_DATA_EXCHANGE_PUT,
                string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID, psVersions),
                ref ret, ref code, true, "HandleGetSupportedPowershellVersions");

            return 0;
        }

        // Execute PowerShell monitors on PowerShell 7+
        public static uint HandlePowerShellScriptMonitor(CommandLine.Utility.Arguments cmdLine, bool bDeg)
        {
            // The same DEXID is used to GET the monitor data and, with "-RET" appended, to PUT the
            // result, e.g. "123" is read and "123-RET" is written.
            string dexID = cmdLine["DEXID"];
            string ret = "";
            ReqRespDNClient.Request.rrCode code = ReqRespDNClient.Request.rrCode.S_SUCCESS;

            // Asks the loader for a version 7 context; null is taken to mean no usable
            // installation, and nothing further is fetched or run.
            PowerShellContext context = PowerShellLoader.GetContext(7);
            if (context == null)
            {
                string errMsg = "##### PowerShell 7+ not available. No compatible PowerShell installation found.";
                ReqRespDNClient.Request errReq = new ReqRespDNClient.Request();
                ReqRespDNClient.XMLArchive xaErrData = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);
                // The fallback reply writes only FIRE 0, ERR 1 and DESC, so the server sees a
                // script error without actions firing and without MONSTATUS, multi-results or VAR
                // values.
                xaErrData.WriteToArchive("FIRE", 0);
                xaErrData.WriteToArchive("ERR", 1);
                xaErrData.WriteToArchive("DESC", errMsg);
                errReq.SendRequest(
                    RID_DATA_EXCHANGE_PUT,
                    string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID + "-RET", xaErrData.GetXML()),
                    ref ret, ref code, true, "HandlePowerShellScriptMonitor");
                return 0;
            }

            string dataXml = "";

            string importModule = cmdLine["IMPORTMODULE"]; // determines if we follow gp security guidelines and disable importing of unsigned modules
            // Module importing stays on unless IMPORTMODULE is exactly "0"; a missing argument or
            // any other value leaves it enabled.
            bool enableImportModule = true;
            if (importModule == "0")
            {
                enableImportModule = false;
            }

            bDebugging = bDeg;

            ReqRespDNClient.Request req = new ReqRespDNClient.Request();
            if (bDebugging)
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptMonitor", $"Requesting Monitor Script Data. [DEXID:{dexID}]");
            // A failed GET is only logged: dataXml stays empty and the monitor object is still
            // built from it and run.
            if (!req.SendRequest(
                RID_DATA_EXCHANGE_GET,
                $"<DEXID>{dexID}</DEXID>",
                ref dataXml, ref code, true, "HandlePowerShellScript"))
            {
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptMonitor", $"Failed to Get Monitor Script Data. [DEXID:{dexID}]");
            }
            else
            {
                if (bDebugging)
                    ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptMonitor", $"Completed Monitor Script Data Request. [DEXID:{dexID}]");
            }

            // create script object with recieved data
            bool bFireAlerts = false;
            bool bError = false;
            string description = "";
            // Defaults reported when the run leaves outputs untouched, as in the HEAVY_LOGGING
            // path that returns early: no fire, no error, empty description, status 0.
            int monitorStatus = 0;  // holds alert check state // Mod 10/08/2024 #11308 Parse alertState from serverMonitorScriptObj
            List<PSMonScriptObj.MonitorMultiResults> multiResults = new List<PSMonScriptObj.MonitorMultiResults>();
            PSMonScriptObj newMon = new PSMonScriptObj(bDebugging, dataXml);
            // The runner reads the context from its parameter; storing it on the object as well
            // lets code holding only newMon reach the same context.
            newMon.m_pContext = context;

            // Save the original value and allow credentials access for monitors
            string userInfo = "";
            uint originalCredsAccess = newMon.m_iAllowCredsAccess;
            // Credential access is raised to 1 just while TargetUsername, TargetDomain and
            // TargetPassword are read below, and put back to the saved value before the script
            // runs, so the script sees the original setting.
            newMon.m_iAllowCredsAccess = 1;

            // Impersonation happens only when a target user name is present and m_bSkipImpersonate
            // is not true; otherwise the script runs under the account that runs this process.
            if ((newMon.TargetUsername != null) && (newMon.TargetUsername != "") && (newMon.m_bSkipImpersonate != true))
            {
                userInfo = string.Format("Domain:{0}, User: {1}", newMon.TargetDomain, newMon.TargetUsername);
                // The Impersonator is disposed at the end of the using block, so only
                // RunPowerShellScriptMonitor runs under the target identity and the result PUT
                // below does not.
                using (new Impersonator(newMon.TargetUsername,
                    newMon.TargetDomain,
                    newMon.TargetPassword))
                {
                    // Restore the original credentials access setting
                    newMon.m_iAllowCredsAccess = originalCredsAccess;
                    RunPowerShellScriptMonitor(context, newMon, ref bFireAlerts, ref bError, ref description, 
                                              ref multiResults, ref monitorStatus, userInfo, enableImportModule);
                }
            }
            else
            {
                userInfo = "Run As Service Level Account";
                // Restore the original credentials access setting
                newMon.m_iAllowCredsAccess = originalCredsAccess;
                RunPowerShellScriptMonitor(context, newMon, ref bFireAlerts, ref bError, ref description, 
                                          ref multiResults, ref monitorStatus, userInfo, enableImportModule);   // run as service level
            }

            // At this point we should always have some executed monitor state, even when there is a script error
            // because when there is a script error just discard changes to monitor state
            ReqRespDNClient.Request retReq = new ReqRespDNClient.Request();
            // Reply layout: FIRE and ERR as 0/1 flags, DESC text, MONSTATUS, then MULTI_COUNT
            // followed by indexed entries, then VAR0 to VAR9.
            ReqRespDNClient.XMLArchive xaRetData = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamWRITE);
            xaRetData.WriteToArchive("FIRE", bFireAlerts ? 1 : 0);
            xaRetData.WriteToArchive("ERR", bError ? 1 : 0);
            xaRetData.WriteToArchive("DESC", description);
            xaRetData.WriteToArchive("MONSTATUS", monitorStatus); // Mod 10/08/2024 #11308 Parse alertState from serverMonitorScriptObj
            xaRetData.WriteToArchive("MULTI_COUNT", multiResults.Count);
            // Each multi-result gets suffixed keys; with two results the archive holds MULTI_COUNT
            // 2, DESC0, FIRE0, ITEM0, DESC1, FIRE1 and ITEM1.
            for (int i = 0; i < multiResults.Count; i++)
            {
                xaRetData.WriteToArchive(string.Format("DESC{0}", i), multiResults[i].Details);
                xaRetData.WriteToArchive(string.Format("FIRE{0}", i), multiResults[i].FireActions ? 1 : 0);
                xaRetData.WriteToArchive(string.Format("ITEM{0}", i), multiResults[i].Item);
            }

            // Mod 4/11/2023 #7740 - Description: Mon Var Output - Fire All Action Not 1 Results [Item dialog goes away]
            xaRetData.WriteToArchive("VAR0", newMon.Var0);
            xaRetData.WriteToArchive("VAR1", newMon.Var1);
            xaRetData.WriteToArchive("VAR2", newMon.Var2);
            xaRetData.WriteToArchive("VAR3", newMon.Var3);
            xaRetData.WriteToArchive("VAR4", newMon.Var4);
            xaRetData.WriteToArchive("VAR5", newMon.Var5);
            xaRetData.WriteToArchive("VAR6", newMon.Var6);
            xaRetData.WriteToArchive("VAR7", newMon.Var7);
            xaRetData.WriteToArchive("VAR8", newMon.Var8);
            xaRetData.WriteToArchive("VAR9", newMon.Var9);


            // A failed PUT is logged with the return code, but both branches return 0, so the
            // caller cannot tell success from failure by the return value.
            if (!retReq.SendRequest(
                RID_DATA_EXCHANGE_PUT,
                string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID + "-RET", xaRetData.GetXML()),
                ref ret, ref code, true, "HandlePowerShellScript"))
            {
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptMonitor",
                    $"Failed to return ScriptDexID Request. [MONID:{newMon.MonID}; MACHINEID:{newMon.MachineID}; SCRIPTDEXID:{dexID}; RETURN CODE:{code}]");
                return 0;
            }
            else
            {
                if (bDebugging)
                    ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptMonitor",
                        $"Completed ScriptDexID return Request. [MONID:{newMon.MonID}; MACHINEID:{newMon.MachineID}; SCRIPTDEXID:{dexID}; RETURN CODE:{code}]");
            }

            return 0;
        }

        // Execute PowerShell scripts (actions) on PowerShell 7+
        public static uint HandlePowerShellScriptAction(CommandLine.Utility.Arguments cmdLine, bool bDeg)
        {
            // Same version 7 check as the monitor path, but with nothing to report back: an
            // unavailable runtime is only logged.
            PowerShellContext context = PowerShellLoader.GetContext(7);
            if (context == null)
            {
                string errMsg = "#### PowerShell 7+ not available. No compatible PowerShell installation found.";
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction", errMsg);
                return 0;
            }

            // Two DEX ids are used: SCRDEX holds the script text and VARDEX holds the data for the
            // action object; USER, DOMAIN and PASSWORD come straight from the command line.
            string variablesDexID = cmdLine["VARDEX"];
            string scriptDexID = cmdLine["SCRDEX"];
            string user = cmdLine["USER"];
            string domain = cmdLine["DOMAIN"];
            string password = cmdLine["PASSWORD"];
            bDebugging = bDeg;

            string importModule = cmdLine["IMPORTMODULE"]; // determines if we follow gp security guidelines and disable importing of unsigned modules
            bool enableImportModule = true;
            if (importModule == "0")
            {
                enableImportModule = false;
            }

            string computerName = cmdLine["COMPUTER"];
            // Prefixing "0" turns a missing or empty argument into "0", giving 0 instead of a
            // format error; "57" becomes "057" and parses as 57.
            uint monID = Convert.ToUInt32("0" + cmdLine["MONID"]);
            uint machineID = Convert.ToUInt32("0" + cmdLine["MACHINEID"]);

            string script;
            string xmlNewAct;

            ReqRespDNClient.Request scriptRequest = new ReqRespDNClient.Request();
            script = "";
            ReqRespDNClient.Request.rrCode retCode = ReqRespDNClient.Request.rrCode.S_SUCCESS;
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction",
                    $"Getting ScriptDexID Request. [MONID:{monID}; MACHINEID:{machineID}; SCRIPT DEXID:{scriptDexID}]");
            }
            // Without the script there is nothing to run, so a failed script GET ends the action
            // here.
            if (!scriptRequest.SendRequest(
                RID_DATA_EXCHANGE_GET,
                string.Format("<DEXID>{0}</DEXID>", scriptDexID),
                ref script, ref retCode, true, "HandlePowerShellScriptAction"))
            {
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction",
                    $"Failed to get ScriptDexID Request. [MONID:{monID}; MACHINEID:{machineID}; RETURN CODE:{retCode}; SCRIPT DEXID:{scriptDexID}]");
                return 0;
            }
            else
            {
                if (bDebugging)
                    ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction",
                        $"Completed ScriptDexID Request. [MONID:{monID}; MACHINEID:{machineID}; RETURN CODE:{retCode}; SCRIPT DEXID:{scriptDexID}]");
            }

            // get monitor variables
            ReqRespDNClient.Request variablesRequest = new ReqRespDNClient.Request();
            xmlNewAct = "";
            if (bDebugging)
            {
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction",
                    $"Getting VariablesDexID Request. [MONID:{monID}; MACHINEID:{machineID}; SCRIPT DEXID:{variablesDexID}]");
            }
            // Unlike the script GET, a failed variables GET only logs; xmlNewAct stays empty and
            // the action object is built from it anyway.
            if (!variablesRequest.SendRequest(
                RID_DATA_EXCHANGE_GET,
                string.Format("<DEXID>{0}</DEXID>", variablesDexID),
                ref xmlNewAct, ref retCode, true, "HandlePowerShellScriptAction"))
            {
                ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction",
                    $"Failed to get VariablesDexID Request. [MONID:{monID}; MACHINEID:{machineID}; RETURN CODE:{retCode}; VARIABLES DEXID:{variablesDexID}]");
            }
            else
            {
                if (bDebugging)
                    ReqRespDNClient.Request.RecordErrMsg("HandlePowerShellScriptAction",
                        $"Completed VariablesDexID Request. [MONID:{monID}; MACHINEID:{machineID}; RETURN CODE:{retCode}; VARIABLES DEXID:{variablesDexID}]  DataLen={xmlNewAct.Length}");
            }

            // create script object with recieved data
            PSActScriptObj newAct = new PSActScriptObj(bDebugging, xmlNewAct);
            // The runner receives the context as a parameter too; this copy makes it reachable
            // through the action object.
            newAct.m_pContext = context;

            // execute script
            if ((user != null) && user != "" && newAct.bSkipImpersonate == 0)
            {
                // Impersonation requires a non-empty USER argument and bSkipImpersonate equal to
                // 0; the identity is released when the using block ends.
                using (new Impersonator(user,
                    domain,
                    password))
                {
                    RunPowerShellScriptAction(context, newAct, script, enableImportModule);
                }
            }
            else
            {
                RunPowerShellScriptAction(context, newAct, script, enableImportModule);
            }

            return 0;
        }

        // execute the passed PowerShell script using the new reflection-based PowerShell loading
        public static void RunPowerShellScriptMonitor(PowerShellContext psContext, PSMonScriptObj newMon, ref bool bFireAlerts,
            ref bool bError, ref string description, ref List<PSMonScriptObj.MonitorMultiResults> multiResults,
            ref int monitorStatus, string userInfo, bool bEnableImportModule)
        {
            // Logged on every run, debug or not, with computer, machine id, monitor id and title,
            // the identity description and the PowerShell version.
            ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", 
                $"Running PowerShell script using reflection [Comp:{newMon.ComputerName}, CID {newMon.MachineID}, MID {newMon.MonID} ({newMon.MonTitle}), {userInfo}], Import-Module={(bEnableImportModule ? 1 : 0)}, PS-Version={psContext.Version}");

            // dbgPos records the last step reached; it appears in debug logs, the pipeline
            // exception message and the outer catch's description, e.g. "[5-Mon]".
            int dbgPos = 0;
            string dbgTag = "-Mon";

            // A script text of exactly DIVIDE_BY_ZERO forces a DivideByZeroException (47172 -
            // 47172 = 0) before the try below, so it leaves this method and
            // HandlePowerShellScriptMonitor without being caught here.
            if (newMon.Script == "DIVIDE_BY_ZERO")
            {
                dbgPos = 47172;
                ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", "Before DIVIDE_BY_ZERO");
                int zero = 47172;
                int test = 100 / (zero - dbgPos);  // divide by zero to simulate an error state
                ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"After DIVIDE_BY_ZERO - {test}");
            }

            // A script text of exactly HEAVY_LOGGING writes 300 log lines and returns without
            // running anything, leaving every ref output as the caller set it.
            if (newMon.Script == "HEAVY_LOGGING")
            {
                dbgPos = 47173;
                for (int i = 0; i < 300; i++)
                {
                    ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"HEAVY_LOGGING: {i}");
                }
                return;
            }

            try
            {
                // Stays empty when importing is disabled; CreateRunspace then receives null
                // instead.
                string[] asModules = new string[] { };
                System.Collections.ArrayList moduleCmdLets = new System.Collections.ArrayList();
                if (bEnableImportModule == true)
                {// need to set fireActions false if there are no referenced modules in script or we 
                    //will not get complete scripts 
                    string newScript = "";
                    // The script is rewritten with its Import-Module lines commented out; the
                    // collected module names are loaded into the runspace instead.
                    FindPSImportedModules(newMon.Script, ref newScript, ref moduleCmdLets);
                    asModules = new string[moduleCmdLets.Count];
                    for (int i = 0; i < moduleCmdLets.Count; i++)
                    {
                        asModules[i] = moduleCmdLets[i].ToString();
                    }

                    // Stores the rewritten text in newMon; AddScript below reads newMon.Script, so
                    // it runs the rewritten version.
                    newMon.InternalReplaceScript(newScript);
                }

                if (bDebugging)
                    ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"Num Modules Imported {moduleCmdLets.Count}");

                dbgPos = 1;
                
                // Create a simple PowerShell runspace 
                if (bDebugging) { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // The steps must run in this order: create the runspace with its modules, open it,
                // set the variable, then build and invoke the pipeline on it.
                dynamic psObject = psContext.CreateRunspace(bEnableImportModule ? asModules : null);
                
                dbgPos = 2;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                psContext.OpenRunspace(psObject);

                dbgPos = 3;
                if (bDebugging) { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                dbgPos = 4;
                if (bDebugging) { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // Exposes the monitor object to the script under the name Mon; the script reports
                // back by setting its fields, which are read after the run.
                psContext.SetVariable(psObject, "Mon", newMon);

                dbgPos = 5;
                if (bDebugging) { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // CreatePipeline
                dynamic psPipeline = psContext.CreatePipeline(psObject);

                psContext.AddScript(psPipeline, newMon.Script);

                dbgPos = 6;
                if (bDebugging) { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // Let's run what we put together
                try
                {
                    // An exception from the invoke is caught here so that pipeline errors are
                    // still read; it sets bError and the description but, by itself, not
                    // bFireAlerts.
                    psContext.InvokePipeline(psPipeline);
                }
                catch (Exception exx)
                {
                    string err = $"Exception!  dbgPos={dbgPos}{dbgTag}  {exx.ToString()}";
                    ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", err);
                    bError = true;
                    description = exx.ToString();
                }

                dbgPos = 7;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // Non-empty pipeline error text overrides any exception text in description and
                // sets both fire and error.
                string errMsg = psContext.ReadPipelineErrors(psPipeline);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    bFireAlerts = true;
                    bError = true;
                    description = errMsg;
                    ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"Error: {description}");
                }
                
                // Cuts the description at the first case-insensitive match of that path, dropping
                // it and everything after it.
                int pos = description.ToUpper().IndexOf("D:\\DEV\\PROJ\\SERVERMONCFG");
                if (pos != -1)
                {   // Need to strip off additional information from the PowerShell error message which is not relevant.  
                    // It is a path to the local machine on which PowerShell is running, and could cause confusion.
                    description = description.Substring(0, pos);
                }

                dbgPos = 16;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // Only a clean run copies the script's own results; after an error the
                // multi-results and status keep their incoming values.
                if (!bError)
                {
                    bFireAlerts = newMon.FireActions;
                    description = newMon.Details;
                    multiResults = newMon.multiResults;
                    monitorStatus = newMon.alertState; // Mod 10/08/2024 #11308 Parse alertState from serverMonitorScriptObj
                }

                // Mod 9/26/2023 #10585 - Alert Options: Scripts have a selection to ignore errors
                // If there are errors, fire alerts anyway, unless the Monitor script object allows those specific errors to be ignored

                if (newMon.IgnoreScriptErrors == true)
                {
                    // With ignore set, an error run reports neither error nor firing, but
                    // description keeps the error text; a clean run keeps its FireActions value.
                    dbgPos = 17;
                    if (bDebugging)
                    {
                        ReqRespDNClient.Request.RecordErrMsg($"RunPowerShellScriptMonitor - IGNORE Script Errors set in script",
                            $"dbgPos={dbgPos}{dbgTag}");
                    }

                    if (bError)
                        bFireAlerts = false; // ignored errors fire no alerts either
                    bError = false; // ignore script erros
                }

                dbgPos = 18;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"dbgPos={dbgPos}{dbgTag}"); }

                // Logged on every run, debug or not, whenever there is any description text.
                if (description.Length > 0)
                    ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptMonitor", $"Description: {description}");
            }
            catch (Exception exx)
            {
                // Catches failures outside the invoke, e.g. runspace creation or opening; the
                // ignore setting decides whether they fire and count as errors.
                if (newMon.IgnoreScriptErrors == true)
                {
                    dbgPos = 19;
                    if (bDebugging)
                    {
                        ReqRespDNClient.Request.RecordErrMsg($"RunPowerShellScriptMonitor - IGNORE Script Errors set in script",
                            $"dbgPos={dbgPos}{dbgTag}");
                    }
                    bError = false;
                    bFireAlerts = false;
                }
                else
                {
                    bError = true;
                    bFireAlerts = true;
                }

                // The message carries the last step reached, e.g. a failure while opening the
                // runspace gives "...   [2-Mon]".
                description = exx.Message + $"   [{dbgPos}{dbgTag}]";

                ReqRespDNClient.Request.RecordException("RunPowerShellScriptMonitor_net9+", exx, $"{dbgPos} {dbgTag}");
            }
        }



        /// <summary>
        /// Rebuilds the script line by line into newScript and appends module names to Modules;
        /// newScript must start empty because text is appended to it, and module names come out
        /// upper-cased.
        /// </summary>
        public static void FindPSImportedModules(string script,  ref string newScript, ref System.Collections.ArrayList Modules)
        {
            //while not very robust, this should parse any commandlets a monitor may have in it's script and create a new script with those modules imported before script execution
            string matchInImport = "IMPORT-MODULE";
            string rxInvalidLine = "#";
            // Splits on CRLF, CR or LF so the scan works with any line ending; each kept line is
            // re-joined with "\n".
            string[] strArray = script.Split(new string[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
            // nLen runs one ahead of the number of modules added, so Modules[nLen - 1] is the one
            // just added.
            int nLen = 1;

            int dbgPos = 0;
            string dbgTag = "-Imp";

            dbgPos = 1;
            ReqRespDNClient.Request.RecordErrMsg("FindPSImportedModules", $"dbgPos={dbgPos}{dbgTag}");

            foreach (var line in strArray)
            {
                string s = "";

                var upLine = line.ToUpper();
                // The keyword search is case-insensitive because it runs on the upper-cased line.
                if (-1 != upLine.IndexOf(matchInImport))
                {
                    string[] StrArr2 = upLine.Split(new string[] { matchInImport }, System.StringSplitOptions.None);
                    // A "#" anywhere before the keyword marks the line as a comment, which is
                    // copied through unchanged.
                    if (-1 == StrArr2[0].IndexOf(rxInvalidLine))//can't find no way to use regex's with string class or I haven't figured out some other construct
                    {//comment lines shou be ignored totlly to call new cmd.
                        // Everything after the first keyword, trimmed, becomes the name; "
                        // Import-Module ActiveDirectory" yields "ACTIVEDIRECTORY".
                        s = StrArr2[1].Trim();
                        Modules.Add(s);
                        // The import line is replaced with a commented copy, so the script no
                        // longer imports the module itself and the runspace's preloaded module is
                        // used.
                        newScript = newScript + "\r # Import-Module " + s + "\r";
                        dbgPos = 2;
                        ReqRespDNClient.Request.RecordErrMsg("FindPSImportedModules", $"dbgPos={dbgPos}{dbgTag} Imported Module [{Modules[nLen - 1]}]");
                        nLen++;
                    }
                    else
                    {
                        // Comment lines keep their original casing because line, not upLine, is
                        // appended.
                        newScript += line + "\n";
                    }
                }
                else
                {
                    // Lines without the keyword pass through unchanged.
                    newScript = newScript + line + "\n";
                }
            }

            dbgPos = 3;
            ReqRespDNClient.Request.RecordErrMsg("FindPSImportedModules", $"dbgPos={dbgPos}{dbgTag} Modules Import Count [{Modules.Count}]");
            // The whole rewritten script is logged on every call, not only when debugging.
            ReqRespDNClient.Request.RecordErrMsg("FindPSImportedModules", $"New Script: \n{newScript}");
        }

        /// <summary>
        /// Runs an action script; nothing is returned to the caller, and the outcome goes only to
        /// the log.
        /// </summary>
        public static void RunPowerShellScriptAction(PowerShellContext psContext, PSActScriptObj newAct, string script, bool bEnableImportModules)
        {
            // Mod 10/6/2023 #10683 - MonSvr: Log errors that are returned from PowerShell scripts as Actions
            string errMsg = "";

            ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", 
                $"Running action script using reflection [CID {newAct.CompID}, MID {newAct.MonID}, Import-Modules={(bEnableImportModules ? 1 : 0)}, PS-Version={psContext.Version}]");

            int dbgPos = 0;
            string dbgTag = "-Act";
            try
            {
                string[] asModules = new string[] { };
                System.Collections.ArrayList moduleCmdLets = new System.Collections.ArrayList();
                if (bEnableImportModules == true)
                {// need to set fireActions false if there are no referenced modules in script or we 
                    //will not get complete scripts 
                    string newScript = "";
                    // Same module handling as the monitor path, but the rewritten text replaces
                    // the local script parameter rather than being stored on the action object.
                    FindPSImportedModules(script, ref newScript, ref moduleCmdLets);
                    asModules = new string[moduleCmdLets.Count];
                    for (int i = 0; i < moduleCmdLets.Count; i++)
                    {
                        asModules[i] = moduleCmdLets[i].ToString();
                    }

                    script = newScript;
                }

                dbgPos = 1;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // Create a simple PowerShell runspace 
                dynamic psObject = psContext.CreateRunspace(bEnableImportModules ? asModules : null);
                
                dbgPos = 2;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // The runspace must be open before the variable is set and the pipeline is
                // created.
                psContext.OpenRunspace(psObject);

                dbgPos = 4;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // Exposes the action object to the script under the name Act; its Details are
                // logged after a clean run.
                psContext.SetVariable(psObject, "Act", newAct);

                dbgPos = 5;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // CreatePipeline
                dynamic psPipeline = psContext.CreatePipeline(psObject);

                psContext.AddScript(psPipeline, script);

                dbgPos = 6;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // Let's run what we put together
                try
                {
                    // An invoke exception is logged only; execution continues so pipeline errors
                    // can still be read.
                    psContext.InvokePipeline(psPipeline);
                }
                catch (Exception exx)
                {
                    ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"Exception!  dbgPos={dbgPos}{dbgTag}  {exx.ToString()}");
                }

                dbgPos = 7;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // Error text, if any, is logged after cutting it at the same path text as in the
                // monitor path; otherwise the action's Details are what gets logged.
                string pipelineErrors = psContext.ReadPipelineErrors(psPipeline);
                if (!string.IsNullOrEmpty(pipelineErrors))
                {
                    errMsg = pipelineErrors;
                    int pos = errMsg.ToUpper().IndexOf("D:\\DEV\\PROJ\\SERVERMONCFG");
                    if (pos != -1)
                    {   // Need to strip off additional information from the PowerShell error message which is not relevant.  
                        // It is a path to the local machine on which PowerShell is running, and could cause confusion.
                        errMsg = errMsg.Substring(0, pos);
                    }

                    if (errMsg.Length > 0)
                        ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"Error description: {errMsg}");
                }
                else
                {
                    dbgPos = 16;
                    if (bDebugging)
                    { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                    errMsg = newAct.Details;
                }

                dbgPos = 17;
                if (bDebugging)
                { ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", $"dbgPos={dbgPos}{dbgTag}"); }

                // Logs the error text or Details even when empty, so every action run leaves a
                // final log entry.
                ReqRespDNClient.Request.RecordErrMsg("RunPowerShellScriptAction", errMsg);
            }
            catch (Exception exx)
            {
                // Failures outside the invoke are recorded with the last step reached, e.g. "2
                // -Act" if opening the runspace threw.
                ReqRespDNClient.Request.RecordException("RunPowerShellScriptAction_net9+", exx, $"{dbgPos} {dbgTag}");
            }
        }
    }
}
