/*
 * Exceptions for update-server pauses, carrying the requested seconds, and for failed network
 * reads wrapping the cause.
 */
using System;
internal sealed class PatchDeferredException:Exception{public readonly int Seconds;public PatchDeferredException(int seconds):base("The update server requested a pause of "+seconds+" seconds.") {Seconds=seconds;}}
internal sealed class PatchTransportException:Exception{public PatchTransportException(Exception ex):base("Network read failed.",ex){}}
