using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace GUILib
{
    /// <summary>
    /// Event args for the navigation event
    /// </summary>
    public class SuiteNavEventArgs : EventArgs
    {
        readonly private string __NewPage = "";
        /// <summary>
        /// The new page to navigate to
        /// </summary>
        public string NewPage { get { return __NewPage; } }
        /// <summary>
        /// Set only by the Page constructor, which leaves NewPage empty, so a handler should check
        /// this first.
        /// </summary>
        readonly private Page? __NewPageObj;
        /// <summary>
        /// A selfmade THREAD SAFE page object to show instead of the page string.
        /// </summary>
        public Page? NewPageObj { get { return __NewPageObj; } }
        /// <summary>
        /// Stays null unless the two-argument constructor ran or the setter was used; check before
        /// reading.
        /// </summary>
        private Dictionary<string, object> __PageParams = null!;
        /// <summary>
        /// Callers may swap the dictionary after construction; the args object keeps only the
        /// reference.
        /// </summary>
        public Dictionary<string, object> PageParams { get { return __PageParams; } set { __PageParams = value; } }
        /// <summary>
        /// Constructor with new page string
        /// </summary>
        /// <param name="newPage">New page</param>
        public SuiteNavEventArgs(string newPage)
        {
            // The string-only constructor leaves NewPageObj and PageParams null.
            __NewPage = newPage;
        }
        /// <summary>
        /// Constructor with page params
        /// </summary>
        /// <param name="newPage">New page</param>
        /// <param name="pageParams">Params to the page</param>
        public SuiteNavEventArgs(string newPage, Dictionary<string, object> pageParams)
        {
            __NewPage = newPage;
            __PageParams = pageParams;
        }
        /// <summary>
        /// Constructor with new page object.
        /// </summary>
        /// <param name="newPageObj">New page object</param>
        public SuiteNavEventArgs(Page newPageObj)
        {
            // NewPage stays an empty string here, never null.
            __NewPageObj = newPageObj;
        }
    }
}
