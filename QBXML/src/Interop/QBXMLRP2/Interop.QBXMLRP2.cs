/*
 * Open modes for a company file, which QBXmlManager.connectToQB passes to BeginSession: single
 * user, multi user, or either.
 */
#pragma warning disable 1591

namespace Interop.QBXMLRP2 {
    
    [System.Runtime.InteropServices.GuidAttribute("1BF2FE55-3BE7-44F7-AEC4-157814B73ADB")]
    public enum QBFileMode {
        
        qbFileOpenSingleUser = 0,
        
        qbFileOpenMultiUser = 1,
        
        qbFileOpenDoNotCare = 2,
    }
}
#pragma warning restore 1591
