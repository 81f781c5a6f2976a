/*
 * Turns an exception into a single message string, a process exit code or an address status, and
 * sets ClientException apart from every other failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraraRel.WindowsAgent.Exceptions;
using DraraRel.WindowsAgent.Windows;
using DraraRel.WindowsAgent.WindowsRegistries;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ExceptionExtension
    {
        public static string ToMessage(this Exception @this)
        {
            var messages = new List<string>();

            // Walks the InnerException chain. An outer "A" wrapping "B" yields "A |
            // InnerException: B", and a null exception gives an empty string.
            while (@this != null)
            {
                messages.Add(@this.Message);
                @this = @this.InnerException;
            }

            return string.Join(" | InnerException: ", messages);
        }

        public static int ToExitCode(this Exception @this)
        {
            // The is test also matches types derived from ClientException. A null exception fails
            // it and gets the generic network error code.
            if (@this is ClientException)
            {
                return (int)ExitErrorCode.ERROR_BADKEY;
            }

            return (int)ExitErrorCode.ERROR_UNEXP_NET_ERR;
        }

        public static string ToAddressStatus(this Exception @this)
        {
            if (@this is ClientException)
            {
                return AddressStatus.ClientFailure;
            }
            return AddressStatus.OtherFailure;
        }
    }
}
