namespace DaltaZo.Core.Enums;

/// <summary>
/// The constraint handles drawn beside a line, named by the action types the badges register
/// (horizontal or vertical axis lock, parallel, perpendicular, equal length).
/// </summary>
public static class ConstraintHandleTypes
{
    public const string X = "Toggle:Vertical";
    public const string Y = "Toggle:Horizontal";
    public const string ParallelIcon = "Toggle:Parallel";
    public const string PerpendicularIcon = "Toggle:Perpendicular";
    public const string LockIcon = "Toggle:EqualLen";
}
