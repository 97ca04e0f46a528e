namespace DuoDisplay.Windows.Display;

/// <summary>가상 모니터를 만들지 못한 까닭. 메시지는 사용자가 그대로 읽는다.</summary>
public sealed class VirtualMonitorException(string message) : Exception(message);
