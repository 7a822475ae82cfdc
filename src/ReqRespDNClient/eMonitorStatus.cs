namespace ReqRespDNClient
{
    #region eMonitorStatus
    /// <summary>
    /// Values count up from zero in declaration order, so inserting or reordering members shifts
    /// every later number.
    /// </summary>
    public enum eMonitorStatus
    {
        msUNKNOWN,
        msOK,
        msALERT,
        msERROR,
        msCANTMONITOR,
        msRUNNING,
        msDISABLED_U,
        msINIT,
        msPAUSING,
        msUNLICENSED,
        msSKIPPINGACTIONS,
        msCANTMONITORNOW,
        msTRAINING,
        msMAINTENANCE_U,
        msWRONG_EDITION,
        msEXCLUSION_PERIOD,
        msDEPENDENCY_NOT_MET,
        msALERT_GREEN,  //Not sent by the client
        msALERT_RED,    //Not sent by the client
        msSUPPRESSED_ALERT,
        msUNACKNOWLEDGED,   // Not sent by the client
        msSUPPRESSED_ERROR,
        msSERVER_DISABLED_U,
        msOWNING_SATELLITE_DISCONNECTED,
        msUNACKNOWLEDGED_RED,   // Not sent by the client
        msUNACKNOWLEDGED_GREEN, // Not sent by the client
        /// <summary>
        /// Valid statuses are all below this one.
        /// </summary>
        msLAST_VALUE //not used, use as bounds checking
    }
    #endregion eMonitorStatus
}
