/*
 * Holds one wall elevation: its plane, its ordered segments, their first wall and the shown mark,
 * plus a file-name form of that mark.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Models;

namespace DaltaZo.ViewModels;

public class WallElevationGroupItem : ObservableObject
{
    public PlaneModel Plane { get; init; }
    public required LineModel PrimaryLine { get; init; }
    public required IReadOnlyList<LineModel> Segments { get; init; }
    public required string DisplayMark { get; init; }

    public string FileSafeMark
    {
        get
        {
            // After two replacements, the mark is split at each character that
            // Path.GetInvalidFileNameChars lists, and the pieces are joined with d.uc.ias().
            return string.Join(d.uc.ias(), DisplayMark.Replace(d.uc.ist(), d.uc.hpx()).Replace(d.uc.iss(), d.uc.itf()).Split(Path.GetInvalidFileNameChars()));
        }
    }
}
