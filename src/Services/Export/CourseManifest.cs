/*
 * Two immutable data shapes for course exports. The first describes one numbered block: its marks,
 * its actual and factory lengths in millimetres, a cut flag and an operation note. The second is
 * one schedule row that is already formatted as text, grouping blocks under a numbers range with a
 * count. Every property is init-only, so an instance's values are fixed once it is created.
 */
using DaltaZo.Models;

namespace DaltaZo.Services.Export
{
    public class CourseBlockNumberedItem
    {
        /// <summary>
        /// Unless a caller sets WallMark at construction, it returns this fixed marker string
        /// instead of empty text, while catalog mark, short plan mark and operation note default to
        /// empty.
        /// </summary>
        private readonly string wallMark = "*** W001 ***";
        private readonly string catalogMark = string.Empty;
        private readonly string shortPlanMark = string.Empty;
        private readonly string operationNote = string.Empty;

        /// <summary>
        /// Required, so every object initializer must supply the block; Number and both lengths
        /// otherwise stay 0 and IsCut stays false.
        /// </summary>
        public required BlockModel Block { get; init; }
        public int Number { get; init; }
        public string WallMark
        {
            get => wallMark;
            init => wallMark = value;
        }

        public string CatalogMark
        {
            get => catalogMark;
            init => catalogMark = value;
        }

        public string ShortPlanMark
        {
            get => shortPlanMark;
            init => shortPlanMark = value;
        }

        /// <summary>
        /// Actual and factory lengths are stored as separate doubles, and neither is checked for
        /// sign or range, so a 0 or negative length is accepted as given.
        /// </summary>
        public double ActualLengthMm { get; init; }
        public double FactoryLengthMm { get; init; }
        public bool IsCut { get; init; }
        public string OperationNote
        {
            get => operationNote;
            init => operationNote = value;
        }
    }

    public class CourseScheduleRow
    {
        /// <summary>
        /// Backing fields for init-only properties; the text values default to empty when not set,
        /// count defaults to 0 and the cut flag to false.
        /// </summary>
        private readonly string numbersRangeText = string.Empty;
        private readonly string catalogMark = string.Empty;
        private readonly string actualLengthText = string.Empty;
        private readonly int count;
        private readonly bool isCut;
        private readonly string operationNote = string.Empty;

        /// <summary>
        /// The numbers range is kept only as finished text that nothing here parses, so
        /// FirstBlockNumber is the only numeric block number a row carries.
        /// </summary>
        public string NumbersRangeText
        {
            get => numbersRangeText;
            init => numbersRangeText = value;
        }

        public string CatalogMark
        {
            get => catalogMark;
            init => catalogMark = value;
        }

        public string ActualLengthText
        {
            get => actualLengthText;
            init => actualLengthText = value;
        }

        public int Count
        {
            get => count;
            init => count = value;
        }

        public bool IsCut
        {
            get => isCut;
            init => isCut = value;
        }

        public string OperationNote
        {
            get => operationNote;
            init => operationNote = value;
        }

        public int FirstBlockNumber { get; init; }
    }
}
