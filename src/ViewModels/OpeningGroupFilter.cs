/*
 * Opening group filter choices; All is zero, so it is the default.
 */
namespace DaltaZo.ViewModels;

public enum OpeningGroupFilter
{
    All,
    WindowsOnly,
    DoorsOnly,
    GatesOnly
}
