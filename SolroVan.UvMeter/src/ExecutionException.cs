/*
 * Signals a device command that completed but reported failure; by default it carries a localized
 * message.
 */
using SolroVan.UvMeter.Lang;
using System;

namespace SolroVan.UvMeter
{
    public class ExecutionException : Exception
    {
        public ExecutionException() : base(Resources.ExecutionFailed) { }

        public ExecutionException(string message) : base(message) { }
    }
}
