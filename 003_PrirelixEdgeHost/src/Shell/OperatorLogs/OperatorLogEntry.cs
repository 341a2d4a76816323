namespace Prirelix.Edge.Host.Shell.OperatorLogs;

/// <summary>
/// 이미 비식별화된 런타임 요약 이벤트를 화면에 안전하게 표시하기 위한 불변 레코드이다.
/// </summary>
/// <param name="Timestamp">이벤트 발생 시각</param>
/// <param name="Level">로그 심각도·범주</param>
/// <param name="Source">이벤트를 발생시킨 모듈</param>
/// <param name="Message">화면 표시용 정제된 메시지</param>
public sealed record OperatorLogEntry(
    string Timestamp,
    string Level,
    string Source,
    string Message);
