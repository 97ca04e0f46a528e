/*
 * Turns a client hello into either an accepted display plan or a rejection, and every rejection
 * carries the server's protocol version.
 */
namespace DuoDisplay.Core.Protocol;

public static class Handshake
{
    public static Result Evaluate(Message.Hello hello, int serverVersion = DuoProtocol.Version)
    {
        // The version is checked before geometry, so a client with both a wrong version and a bad
        // size is told VersionMismatch.
        if (hello.Version != serverVersion) return new Result.Rejected(new(RejectionReason.VersionMismatch, serverVersion));
        // A null plan for the requested pixel size and scale becomes an InvalidSize rejection.
        return DisplayGeometry.Plan(hello.PixelSize, hello.Scale) is { } plan
            ? new Result.Accepted(plan)
            : new Result.Rejected(new(RejectionReason.InvalidSize, serverVersion));
    }

    public abstract record Result
    {
        public sealed record Accepted(DisplayPlan Plan) : Result;
        public sealed record Rejected(Message.Reject Rejection) : Result;
    }
}
