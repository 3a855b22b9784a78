/*
 * Application exception that carries a message and an optional integer code, which stays zero when
 * the one-argument constructor is used.
 */
using System;

namespace ConnectionManagerCore
{
    class ModemException : ApplicationException
    {
        public int ErrorCode;

        public ModemException(string message) :  base(message)
        {

        }

        public ModemException(string message, int code) : base(message)
        {
            ErrorCode = code;
        }
    }
}
