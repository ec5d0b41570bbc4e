/*
 * Checks that a Bad488ImplementationException built from a reason has a fixed message for that
 * reason and keeps the reason.
 */
using Agilent.TMFramework.Connectivity;
using Xunit;

public class Bad488ImplementationExceptionTests
{
    /// <summary>
    /// Each case pairs a reason with the exact message expected; the zero case expects the message
    /// for an unknown error.
    /// </summary>
    [Theory]
    [InlineData(Bad488ImplementationReason.EDVROccurred, "The EDVR System Error code was returned by the third-party 488 I/O API implementation")]
    [InlineData(Bad488ImplementationReason.UnexpectedException, "A Win32 Structured Exception or a C++ exception was illegally thrown by the third-party 488 I/O API implementation")]
    [InlineData(Bad488ImplementationReason.NoImplementationPresent, "No 3rd-party implementation of the 488 I/O API was present.")]
    [InlineData((Bad488ImplementationReason)0, "An unknown, unrecoverable error occurred with the third-party 488 I/O API implementation")]
    public void MessageAndReasonFollowTheReason(Bad488ImplementationReason reason, string message)
    {
        Bad488ImplementationException exception = new Bad488ImplementationException(reason);
        Assert.Equal(message, exception.Message);
        // Reason must come back unchanged, including the cast zero value.
        Assert.Equal(reason, exception.Reason);
    }
}
