/*
 * Builds a new OffcutSourceInfo carrying the same four property values, so reassigning a property
 * on the copy leaves the source unchanged.
 */
namespace DaltaZo.Models
{
    internal static class OffcutSourceInfoExtensions
    {
        public static OffcutSourceInfo Copy(this OffcutSourceInfo source)
        {
            return new OffcutSourceInfo
            {
                SourceBlockId = source.SourceBlockId,
                SourceCourseIndex = source.SourceCourseIndex,
                SourceLineId = source.SourceLineId,
                Description = source.Description
            };
        }
    }
}
