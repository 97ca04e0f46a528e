/*
 * Turns each incoming message into a list of actions for the caller to carry out. Between calls it
 * keeps only the handshake flag, the phone's scale and the current plan. Hello must come first and
 * only once; Resize, RequestKeyframe and Ping are answered only after it. Anything else, including
 * a repeat Hello, ends the session, and once End has been returned every later call gets an empty
 * list.
 */
using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Core.Session;

/// <summary>
/// 한 연결의 결정.
///
/// 들어온 메시지마다 판단만 한다. 연결을 받아들이는지, Hello에 Accept로 대답하는지, 핑에
/// 퐁으로 대답하는지, 크기가 바뀌었을 때 이만큼의 일이 벌어지는지. 자기 일을 하지 않고
/// 지시를 돌려준다 — 실행은 셸이, 실제 망막 숫자는 배치기가 한다.
/// </summary>
public sealed class SessionCore
{
    private Func<ulong> hostMicros;
    private int serverVersion;
    private bool handshakeDone;
    private bool ended;
    private double phoneScale;

    public SessionCore(Func<ulong> hostMicros, int serverVersion = DuoProtocol.Version)
    {
        this.hostMicros = hostMicros;
        this.serverVersion = serverVersion;
        phoneScale = 3;
    }

    public DisplayPlan? CurrentPlan { get; private set; }

    public IReadOnlyList<SessionAction> Handle(Message message)
    {
        if (ended) return Array.Empty<SessionAction>();

        switch (message)
        {
            case Message.Hello hello:
                if (handshakeDone) break;
                // The flag is set before evaluating, so any repeat Hello breaks out and ends the
                // session.
                handshakeDone = true;
                var result = Handshake.Evaluate(hello, serverVersion);
                switch (result)
                {
                    case Handshake.Result.Rejected rejected:
                        return EndWith("아이폰 앱 버전이 맞지 않아요", rejected.Rejection);
                    case Handshake.Result.Accepted accepted:
                        // Kept so that later Resize messages are planned at the phone's own scale.
                        phoneScale = hello.Scale;
                        CurrentPlan = accepted.Plan;
                        return new SessionAction[]
                        {
                            new SessionAction.Send(Message.Accept.Instance),
                            new SessionAction.StartStreaming(accepted.Plan),
                        };
                }
                break;

            case Message.Resize resize:
                if (!handshakeDone) break;
                // For example, 1170x2532 pixels at scale 3 gives 390 short-side points, which is
                // under 525, so the plan is raised to 525x1136.
                var next = DisplayGeometry.Plan(resize.Size, phoneScale);
                if (next is null) return EndWith($"지원하지 않는 화면 크기예요: {resize.Size}");
                // An unchanged plan yields no actions, so repeated identical resizes do not tear
                // down and restart the stream.
                if (CurrentPlan is { } current && current == next.Value)
                    return Array.Empty<SessionAction>();
                CurrentPlan = next.Value;
                return new SessionAction[] { new SessionAction.Reconfigure(next.Value) };

            case Message.RequestKeyframe:
                if (!handshakeDone) break;
                return new SessionAction[] { new SessionAction.RequestKeyframe() };

            case Message.Ping ping:
                if (!handshakeDone) break;
                // The phone's timestamp is echoed unchanged beside the host clock, which is read
                // at the moment of handling.
                return new SessionAction[] { new SessionAction.Send(new Message.Pong(ping.PhoneMicros, hostMicros())) };
        }

        return EndWith("순서가 맞지 않는 메시지를 받았어요");
    }

    private SessionAction[] EndWith(string reason, Message? final = null)
    {
        ended = true;
        return new SessionAction[] { new SessionAction.End(reason, final) };
    }
}
