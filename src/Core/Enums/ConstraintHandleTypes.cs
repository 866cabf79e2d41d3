namespace DaltaZo.Core.Enums;

/// <summary>The constraint handles drawn on a selected line: axis locks and the partner icons.</summary>
public enum ConstraintHandleTypes
{
    X,
    Y,
    ParallelIcon,
    PerpendicularIcon,
    LockIcon,
}
