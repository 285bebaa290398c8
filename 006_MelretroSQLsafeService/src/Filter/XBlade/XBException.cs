using System;
using System.Text;

namespace Melretro.SQLsafe.Service.Filter.XBlade
{
    /// <summary>
    /// XBlade filter exception class.
    /// </summary>
    public class XBException : Exception
    {
        /// <summary>
        /// The message text comes from XBWrapper.XBGetXBError keyed by xbKeyStr, so the base
        /// message is fixed at construction.
        /// </summary>
        public XBException(string xbKeyStr)
            : base(GetXBMessage(xbKeyStr)) { }

        public XBException(string message, string xbKeyStr)
            : base(String.Format("{0} {1}", message, GetXBMessage(xbKeyStr))) { }
        public XBException(string message, Exception innerException, string xbKeyStr) 
            : base(String.Format("{0} {1}", message, GetXBMessage(xbKeyStr)), innerException) { }

        /// <summary>
        /// Method calls XBlade interface method to get a message based on key string
        /// and constructs an exception message from received message.
        /// </summary>
        /// <param name="xbKeyStr">key string to get message.</param>
        /// <returns>Combined exception message.</returns>
        private static string GetXBMessage(string xbKeyStr)
        {
            // The capacity of 1024 matches the length passed to XBGetXBError, so the buffer and
            // the declared limit must change together.
            StringBuilder sb = new StringBuilder(1024);
            XBWrapper.XBGetXBError(xbKeyStr, sb, 1024);
            return sb.ToString();
        }
    }
}
