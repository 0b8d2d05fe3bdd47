/*
 * Defines an exception type that adds no members and offers the three usual Exception
 * constructors, each passing its arguments to the base class.
 */
using System;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services
{
    public class NoFoundOrderException : Exception
    {
        public NoFoundOrderException() : base()
        {

        }

        public NoFoundOrderException(string message) : base(message)
        {

        }

        public NoFoundOrderException(string message, Exception err) : base(message, err)
        {

        }
    }
}
