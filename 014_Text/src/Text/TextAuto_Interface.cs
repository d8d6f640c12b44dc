/*
 * Declares the COM interface that TextAuto implements. The DispIds 1 to 6 fix the dispatch numbers
 * that late-bound callers use, so renumbering or reusing one breaks existing callers. The
 * parameter defaults repeat those in TextAuto's signatures.
 */
using System;

namespace Text
{
    [System.Runtime.InteropServices.Guid("B517C5F1-62C4-4476-B5BC-55CB95AB3BEC")]
    public interface TextAuto_Interface
    {

        [System.Runtime.InteropServices.DispId(1)]
        string Version();

        [System.Runtime.InteropServices.DispId(2)]
        void Click(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null);
        [System.Runtime.InteropServices.DispId(3)]
        void Hover(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);
        [System.Runtime.InteropServices.DispId(4)]
        object Find(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);
        [System.Runtime.InteropServices.DispId(5)]
        bool Exists(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);
        /// <summary>
        /// The option parameter here defaults to an empty string, while the other methods default
        /// it to null.
        /// </summary>
        [System.Runtime.InteropServices.DispId(6)]
        string Get(string strElementSelector, int iTimeOut = 30000, string strOption = ""); 
    }
}
