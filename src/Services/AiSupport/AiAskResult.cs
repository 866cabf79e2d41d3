namespace DaltaZo.Services.AiSupport;

/// <summary>
/// AI 答疑结果中的快捷操作按钮信息。
/// </summary>
public sealed class AiQuickActionInfo
{
    /// <summary>
    /// 按钮文本。
    /// </summary>
    public string ButtonText { get; init; } = string.Empty;

    /// <summary>
    /// 动作类型标识。
    /// </summary>
    public string ActionType { get; init; } = string.Empty;

    /// <summary>
    /// 动作附带的目标参数（文本/链接）。
    /// </summary>
    public string TargetId { get; init; } = string.Empty;
}

/// <summary>
/// 客户端内 AI 答疑请求的返回结果。
/// </summary>
public sealed class AiAskResult
{
    /// <summary>
    /// 请求是否成功。
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// AI 生成的回复文本，默认为空字符串。
    /// </summary>
    public string Reply { get; init; } = string.Empty;

    /// <summary>
    /// AI 识别到的操作目标（null 表示无高亮）。
    /// </summary>
    public string? HighlightTarget { get; init; }

    /// <summary>
    /// AI 提供的快捷操作按钮（null 表示无快捷操作）。
    /// </summary>
    public AiQuickActionInfo? QuickAction { get; init; }

    /// <summary>
    /// AI 是否识别到需要升级到人工客服的场景。
    /// </summary>
    public bool NeedsHumanSupport { get; init; }

    /// <summary>
    /// 今日剩余 AI 次数；-1 表示服务端未提供数量。
    /// </summary>
    public int RemainingToday { get; init; } = -1;

    /// <summary>
    /// 请求失败时的错误描述。
    /// </summary>
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// 客户端内 AI 升级人工的请求返回结果。
/// </summary>
public sealed class AiEscalateResult
{
    /// <summary>
    /// 升级请求是否成功。
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// 服务端返回的引导提示文案，用于弹窗显示。
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// 请求失败时的错误描述。
    /// </summary>
    public string? ErrorMessage { get; init; }
}
