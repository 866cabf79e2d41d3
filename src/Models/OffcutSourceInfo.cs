/*
 * Records where an offcut piece came from: its source line, course index, an optional source block
 * and a description that starts empty.
 */
namespace DaltaZo.Models;

public class OffcutSourceInfo {
    public Guid? SourceBlockId {
        get; set;
    }

    public Guid SourceLineId {
        get; set;
    }

    public int SourceCourseIndex {
        get; set;
    }

    public string Description {
        get; set;
    } = string.Empty;

    /// <summary>
    /// Clone and the static DeepClone both return the result of the same Copy call.
    /// </summary>
    public OffcutSourceInfo Clone() => this.Copy();

    public static OffcutSourceInfo DeepClone(OffcutSourceInfo source) => source.Copy();
}
