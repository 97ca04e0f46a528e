namespace DuoDisplay.Core.Video;

/// <summary>
/// Settles encoder submissions against outputs. An accepted ticket is owed an output; a refused
/// one gives its slot back to the pacer, and a refused forced keyframe is asked for again.
/// </summary>
public sealed class EncoderTickets(FramePacer pacer)
{
    private readonly Queue<EncodeTicket> owed = new();

    public void Submitted(EncodeTicket ticket, bool accepted)
    {
        if (accepted)
        {
            owed.Enqueue(ticket);
            return;
        }
        pacer.SendCompleted();
        if (ticket.ForceKeyframe) pacer.RequestKeyframe();
    }

    /// <summary>Settles the oldest owed ticket.</summary>
    public void OutputArrived() => owed.TryDequeue(out _);

    public void Clear() => owed.Clear();
}
