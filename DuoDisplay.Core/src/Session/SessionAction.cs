using DuoDisplay.Core.Protocol;

namespace DuoDisplay.Core.Session;

/// <summary>
/// 세션 코어가 내리는 지시. 코어는 이것을 만들어 내놓기만 하고, 실행은 대리인이 한다.
/// 이렇게 둔 덕에 코어는 소켓 없이 시험할 수 있다.
/// </summary>
public abstract record SessionAction
{
    /// <summary>메시지를 공용선에 실어 아이폰으로 보낸다</summary>
    public sealed record Send(Message Message) : SessionAction;

    /// <summary>그 배치로 펌프를 돌리기 시작한다</summary>
    public sealed record StartStreaming(DisplayPlan Plan) : SessionAction;

    /// <summary>펌프를 내리고 새 배치로 다시 돌린다</summary>
    public sealed record Reconfigure(DisplayPlan Plan) : SessionAction;

    /// <summary>다음 프레임은 키프레임으로 낸다</summary>
    public sealed record RequestKeyframe : SessionAction;

    /// <summary>
    /// 세션을 끝낸다. 보낼 마지막 메시지가 있으면 같이 실어 보낸다 — 버전 거절을 이걸로
    /// 알리니까.
    /// </summary>
    public sealed record End(string Reason, Message? FinalMessage = null) : SessionAction;
}
