/*
 * Exception carrying an EResCode, which Main turns into the process exit code through GetResCode
 * after printing the message.
 */
using System;

namespace XmlChangeForXsltUtil
{
    class XsltOperationException : InvalidOperationException
    {
        private EResCode m_code;

        public XsltOperationException(string message, EResCode code)
            : base(message)
        {
            m_code = code;
        }

        public int GetResCode()
        {
            return (int)m_code;
        }
    }
}
