/*
 * Declares the dispatch contract for the UI element operations, with a fixed Guid and a DispId on
 * each of its 18 members, numbered 1 to 18 in declaration order. Late-bound COM callers reach
 * members by these ids, so renumbering or reordering them changes which method a caller reaches.
 * The default values declared here are the ones used by C# callers through the interface;
 * UiElementAuto repeats the same values.
 */
using System;
using System.Runtime.InteropServices;

namespace UiElement
{
    /// <summary>
    /// UiElement API接口接口。
    /// </summary>
    [Guid("A6343BC8-FFD0-455A-B3B1-423BA7A0CF62")]
    public interface UiElementAuto_Interface
    {
        /// <summary>
        /// Ids 1 to 3 map to members that never search: Version returns a fixed string, and Find
        /// and FindAll return empty JSON text.
        /// </summary>
        [DispId(1)]
        string Version();

        [DispId(2)]
        object Find(string strElementSelector, string option = null);

        [DispId(3)]
        object FindAll(string strElementSelector, string option = null);

        [DispId(4)]
        bool Exists(string strElementSelector, string option = null);

        [DispId(5)]
        object GetChildren(string strElementSelector, string option = null);

        [DispId(6)]
        bool GetCheck(string strElementSelector, string option = null);

        [DispId(7)]
        void SetCheck(string strElementSelector, bool bCheck = true, string option = null);

        [DispId(8)]
        object GetSelect(string strElementSelector, string sMode = "text", string option = null);

        [DispId(9)]
        void SetSelect(string strElementSelector, string arrItem, string sMode = "text", string option = null);

        [DispId(10)]
        string GetAttribute(string strElementSelector, string sAttribute, string option = null);

        [DispId(11)]
        void SetAttribute(string strElementSelector, string sAttribute, string sValue, string option = null);

        [DispId(12)]
        string GetValue(string strElementSelector, string option = null);

        [DispId(13)]
        void SetValue(string strElementSelector, string sValue, string option = null);

        [DispId(14)]
        object GetRect(string strElementSelector, string sRelative = "parent", string option = null);

        [DispId(15)]
        void ScreenShot(string strElementSelector, string sFile, string sMode = "content", string option = null);

        [DispId(16)]
        object DataScrap(string strElementSelector, string objExtractMetaData, string option = null);

        /// <summary>
        /// C# callers through this interface that omit timeOut get 1000, the same default the
        /// implementation declares.
        /// </summary>
        [DispId(17)]
        void Wait(string strElementSelector, string sMode = "show", int timeOut = 1000, string option = null);

        [DispId(18)]
        object GetAncestor(string strElementSelector, int upLevels, string option = null);
    }
}
