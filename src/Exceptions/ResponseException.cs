/*
 * Exception with an inner cause and a settable flag telling validation failures from other
 * failures.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.ElasticAdapter.Exceptions
{
    public class ResponseException : Exception
    {
        public ResponseException(string message, Exception inner) : base(message, inner)
        {
        }

        public bool IsValidationException { get; set; }
    }
}
