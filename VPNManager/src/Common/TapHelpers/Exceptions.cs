/*
 * Exception types signalling TAP adapter failures, carrying no message or data.
 */
using System;

namespace VPNManager.Common.TapHelpers
{
    public class FailedToCreateTapException : Exception { }
    public class FailedToEnableTapException : Exception { }
    public class TapInterfaceIsBusyException : Exception { }
}
