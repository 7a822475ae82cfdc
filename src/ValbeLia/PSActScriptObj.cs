using System;

namespace ValbeLia
{
    // The $Act object of action scripts
    public class PSActScriptObj
    {
        /// <summary>
        /// This is the raw SKIPIMPERSONATE number, with 0 when the key is absent. PSMonScriptObj
        /// turns it into a bool; this class does not.
        /// </summary>
        public uint bSkipImpersonate = 0;

        // object used in setting degug flag
        public bool bDebugging = false;

        public PowerShellContext m_pContext;

        //values to pass to/from service
        private uint m_compID = 0;
        private uint m_monID = 0;

        public string Details = "";     //var to hold the result message of the action

        /// <summary>
        /// Each of the three keys is read with 0 as its default. The XML is only read here and is
        /// not kept.
        /// </summary>
        public PSActScriptObj(bool bDeg, string varsArchiveXML)
        {
            bDebugging = bDeg;
            ReqRespDNClient.XMLArchive arch = new ReqRespDNClient.XMLArchive(eXMLArchiveMode.xamREAD);
            arch.SetXML(varsArchiveXML);
            arch.ReadFromArchive("MONID", ref m_monID, 0);
            arch.ReadFromArchive("MACHINEID", ref m_compID, 0);
            arch.ReadFromArchive("SKIPIMPERSONATE", ref bSkipImpersonate, 0);
        }

        public UInt32 MonID => m_monID;
        public UInt32 CompID => m_compID;
    }
}
