using System;
using System.Collections;
using System.Xml;
using ReqRespDNClient;

namespace ValbeLia
{
    /// <summary>
    /// Each call builds a new Request and sends one named external API request. Failures come back
    /// in the return value instead of being thrown.
    /// </summary>
    public class APICalls
    {
        /// <summary>
        /// This acknowledges the alert listed.
        /// </summary>
        /// <param name="errID">Alert ID.</param>
        /// <param name="ackAlerts">Acknowledge alerts flag passed to the API.</param>
        /// <param name="ackedBy">Name the alert is acknowledged by.</param>
        /// <returns>Returns with the API response string, with an error message appended if something went wrong.</returns>
        public string ackAlert(long errID, int ackAlerts, string ackedBy)
        {
            string strReturnMsg = "";

            try
            {
                string strModuleName = "APICalls-AcknowledgeAlert";
                // ackedBy is free text, so it is URL-escaped, and null is sent as empty. The
                // numeric arguments go in unescaped.
                Request apiRequest = new Request();

                //Send API Request.
                if (!apiRequest.SendExternalAPIRequest("ACK_ALERT", "&ERRID=" + errID.ToString() + "&ACKALERTS=" + ackAlerts.ToString() + "&ACKBY=" + Uri.EscapeDataString(ackedBy ?? ""), ref strReturnMsg, false, strModuleName))
                {
                    Request.RecordErrMsg(strModuleName, string.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy));
                    // The failure text is appended after whatever the API already wrote into
                    // strReturnMsg, so the caller sees both.
                    strReturnMsg += string.Format("Failed to Acknowledge Alert. [Error ID:{0}; Acknowledge By:{1}]", errID, ackedBy);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions end up in the returned text too, appended like the failure message,
                // instead of reaching the caller.
                strReturnMsg += ex.Message;
            }

            return strReturnMsg;
        }

        /// <summary>
        /// Gets the returned XML string from API and builds a hashtable out of it.
        /// </summary>
        /// <param name="groupID">groupID that will be used to look up all the servers in.</param>
        /// <param name="includeChildGroups">Include child groups in the search.</param>
        /// <param name="ComputerName">Machine Name of the onboarded device.</param>
        /// <returns>A hashtable with all the servers found. If the API request failed, it will hold the error message as its only key.</returns>
        public Hashtable CreateServerList(int groupID, int includeChildGroups, string ComputerName)
        {
            Hashtable aList = new Hashtable();

            try
            {
                string strXmlReturned = "";
                string strModuleName = "APICalls-CreateServerList";
                string srch = "server";
                // On success the reply is parsed as XML into one entry per <server> element, keyed
                // by its ID attribute.
                Request apiRequest = new Request();

                //Send API Request.
                if (!apiRequest.SendExternalAPIRequest("GET_SERVER_LIST", "&GID=" + groupID.ToString() + "&ALL=" + includeChildGroups.ToString() + "&XML=1", ref strXmlReturned, false, strModuleName))
                {
                    Request.RecordErrMsg(strModuleName, string.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID));
                    // On failure the message itself is the only key and its value is null. A
                    // server entry always has a Hashtable as its value, so callers can tell the
                    // two apart.
                    aList.Add(string.Format("Failed to get API Server Information output. [ComputerName:{0}; groupID:{1}]", ComputerName, groupID), null);
                }
                else
                {
                    CreateAPIHashtable(srch, ref strXmlReturned, ref aList);
                }


            }
            catch (System.Exception ex)
            {
                // An exception is recorded the same way: its message becomes the key with a null
                // value.
                aList.Add(ex.Message, null);
            }

            return aList;
        }
        /// <summary>
        /// Gets the returned XML string from API and builds a hashtable out of it.
        /// </summary>
        /// <param name="compID">The computer ID that will be used to look up all monitors on said machine.</param>
        /// <param name="ComputerName">Machine Name of the onboarded device.</param>
        /// <returns>A hashtable with all the monitors found. If the API request failed, it will hold the error message as its only key.</returns>
        public Hashtable CreateMonitorList(int compID, string ComputerName)
        {
            Hashtable aList = new Hashtable();

            try
            {
                string strXmlReturned = "";
                string strModuleName = "APICalls-CreateMonitorList";
                string srch = "monitor";
                Request apiRequest = new Request();

                //Send API Request.
                if (!apiRequest.SendExternalAPIRequest("GET_MONITOR_INFO", "&CID=" + compID.ToString() + "&FORMAT_DATE=1", ref strXmlReturned, false, strModuleName))
                {
                    Request.RecordErrMsg(strModuleName, string.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID));
                    // This has the same failure shape as CreateServerList: the message is the key
                    // and the value is null.
                    aList.Add(string.Format("Failed to get API Monitor Information output. [ComputerName:{0}; MachineID:{1}]", ComputerName, compID), null);
                }
                else
                {
                    CreateAPIHashtable(srch, ref strXmlReturned, ref aList);
                }


            }
            catch (System.Exception ex)
            {
                aList.Add(ex.Message, null);
            }

            return aList;
        }
        /// <summary>
        /// Build a Hashtable out of the string returned from the API's XML output after looking for the passed in query.
        /// </summary>
        /// <param name="xmlSearchTag">Main tag within XML api return string to look up and build hashtable off of.</param>
        /// <param name="returnedAPIString">String returned from the API.</param>
        /// <param name="mainList">List of items to return as hashtable.</param>
        public void CreateAPIHashtable(string xmlSearchTag, ref string returnedAPIString, ref Hashtable mainList)
        {
            try
            {
                //XML load return string.
                XmlDocument xmlDocAPILog = new XmlDocument();
                // LoadXml throws on malformed text. The catch below then adds the parser message
                // as a key with a null value.
                xmlDocAPILog.LoadXml(returnedAPIString);

                //Elements with the search tag found in string.
                XmlNodeList nodelistSearchItem = xmlDocAPILog.GetElementsByTagName(xmlSearchTag);

                //Cycle through each element.
                for (int a = 0; a < nodelistSearchItem.Count; a++)
                {
                    // An element without an ID attribute is keyed by the empty string.
                    string id = "";
                    Hashtable attrList = new Hashtable();

                    //Loop through attributes.
                    foreach (XmlAttribute attribute in nodelistSearchItem[a].Attributes)
                    {
                        //The ID acts as the key in the main list.
                        if (attribute.Name.ToUpper() == "ID")
                        {
                            // The name is compared after ToUpper, so id, Id and ID all become the
                            // key. The ID attribute is left out of the inner table.
                            id = attribute.Value.ToString();
                        }
                        else
                        {
                            //Add to the internal hashtable.
                            attrList.Add(attribute.Name.ToString(), attribute.Value.ToString());
                        }
                    }

                    //Add hastable of information to the main list.
                    mainList.Add(id, attrList);
                }
            }
            catch (System.Exception ex)
            {
                // A repeated ID, for example two elements without one, also lands here because Add
                // throws. Entries added before it stay, and later elements are not read.
                mainList.Add(ex.Message, null);
            }
        }


    }
}
