/*
 * Kinds of snap target; an unset value defaults to None, the zero member.
 */
namespace DaltaZo.Services.Cad2D;

public enum SnapType
{
    None,
    Node,
    Midpoint,
    Line,
    Opening,
    Dimension
}
