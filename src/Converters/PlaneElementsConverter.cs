/*
 * Multi-binding converter that, given a plane and the project, returns the elements to draw on
 * that plane. The parameter chooses between contours and nodes plus lines. The first plane in the
 * project is the baseline and also collects elements with no plane or, for contours, an unknown
 * plane, so nothing is left off every plane.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DaltaZo.Models;

namespace DaltaZo.Converters;

public class PlaneElementsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than two inputs, or inputs of the wrong types, yield UnsetValue so the binding
        // falls back instead of showing an empty list.
        if (values.Length < 2)
            return DependencyProperty.UnsetValue;

        if (values[0] is not PlaneModel plane || values[1] is not ProjectDocument project)
            return DependencyProperty.UnsetValue;

        bool isBaselinePlane = project.Planes != null && project.Planes.Count > 0 && project.Planes[0].Id == plane.Id;
        bool isContourFilter = string.Equals(parameter as string, BaseResources.Converters_PlaneElementsConverter_kjx, System.StringComparison.OrdinalIgnoreCase);

        var elements = new List<object>();
        if (isContourFilter)
        {
            if (project.Contours != null)
            {
                foreach (var contour in project.Contours)
                {
                    if (contour == null) continue;

                    var contourPlaneId = contour.PlaneId;
                    // A contour without its own plane takes the plane of its first line that has
                    // one.
                    if (contourPlaneId == Guid.Empty && contour.Lines != null && contour.Lines.Count > 0)
                    {
                        var firstLine = contour.Lines.FirstOrDefault(l => l != null && l.PlaneId != Guid.Empty);
                        if (firstLine != null)
                            contourPlaneId = firstLine.PlaneId;
                    }

                    // Example: a contour whose resolved plane id matches no plane in the project
                    // is shown only on the baseline plane; one matching this plane is shown here
                    // whatever the baseline.
                    bool included = contourPlaneId == plane.Id
                                    || (isBaselinePlane
                                        && (contourPlaneId == Guid.Empty
                                            || project.Planes == null
                                            || !project.Planes.Any(p => p.Id == contourPlaneId)));

                    if (included)
                    {
                        elements.Add(contour);
                    }
                }
            }
        }
        else
        {
            // Unlike contours, nodes and lines with an unknown non-empty plane id appear on no
            // plane.
            if (project.Nodes != null)
                elements.AddRange(project.Nodes.Where(n => n.PlaneId == plane.Id || (isBaselinePlane && n.PlaneId == Guid.Empty)));
            if (project.Lines != null)
                elements.AddRange(project.Lines.Where(l => l.PlaneId == plane.Id || (isBaselinePlane && l.PlaneId == Guid.Empty)));
        }

        return elements;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
