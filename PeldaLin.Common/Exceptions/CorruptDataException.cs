/*
 * Exception type with no parameters; it adds no message, inner exception or data of its own.
 */
using System;

namespace PeldaLin.Common.Exceptions
{
    public class CorruptDataException : Exception
    {
        public CorruptDataException()
        {
        }
    }
}
