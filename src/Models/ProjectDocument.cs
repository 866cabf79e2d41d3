/*
 * Holds one project's settings, planes, nodes, lines, contours, dimensions and blocks, and keeps
 * the links between them consistent. The constructor seeds a base plane and makes it active.
 * GetActivePlane, ResolveLinks and RecalculatePlaneElevationsAndLeveling all call
 * EnsureDefaultPlane first, so Planes is non-null and non-empty and ActivePlaneId names a plane
 * that exists. ResolveLinks rebinds lines, nodes and contours to planes and nodes by Id, using the
 * first plane for any unknown plane Id. It merges contour lines and blocks that share an Id into
 * one instance, then recomputes plane elevations and leveling courses, which read the freshly
 * linked Plane references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Core.Models;

namespace DaltaZo.Models;



/// <summary>
/// Корневой документ проекта (.ralmebex). Содержит настройки, планы и геометрию.
/// </summary>
public class ProjectDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Version { get; set; } = ProjectConstants.CurrentVersion;
    public string ProjectName { get; set; } = ProjectConstants.DefaultProjectName;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    // Глобальные настройки
    public ProjectStructuralSettings StructuralSettings { get; set; } = new ProjectStructuralSettings();

    // Визуальные настройки окна (сохраняются в проекте)
    public bool ShowRebar3D { get; set; } = false;

    // Коллекции объектов
    public ObservableCollection<PlaneModel> Planes { get; set; } = new ObservableCollection<PlaneModel>();
    /// <summary>
    /// The setter does not check this value. EnsureDefaultPlane resets it to the first plane when
    /// it is empty or names no plane in Planes.
    /// </summary>
    public Guid ActivePlaneId { get; set; }

    public ObservableCollection<ContourModel> Contours { get; set; } = new ObservableCollection<ContourModel>();
    public ObservableCollection<NodeModel> Nodes { get; set; } = new ObservableCollection<NodeModel>();
    public ObservableCollection<LineModel> Lines { get; set; } = new ObservableCollection<LineModel>();
    public ObservableCollection<DimensionModel> Dimensions { get; set; } = new ObservableCollection<DimensionModel>();

    public bool? LockedLayoutParity { get; set; }

    /// <summary>
    /// Включает все видимые в 3D проемы по умолчанию.
    /// </summary>
    public bool ShowOpenings3D { get; set; } = true;

    /// <summary>
    /// Пользовательские блоки конструктора.
    /// </summary>
    public ObservableCollection<BlockModel> CustomBlocks { get; set; } = new ObservableCollection<BlockModel>();

    public ObservableCollection<BlockModel> Blocks { get; set; } = new ObservableCollection<BlockModel>();

    /// <summary>
    /// Сохраненный блочный каталог проекта.
    /// </summary>
    public List<BlockCatalogItem> CatalogSnapshot { get; set; } = new List<BlockCatalogItem>();

    /// <summary>
    /// The constructor's plane gets an explicit Z-up normal and X/Y axes. The fallback plane in
    /// EnsureDefaultPlane sets only Name, Origin and RelationMode.
    /// </summary>
    public ProjectDocument()
    {
        // При создании нового проекта добавляем базовый нулевой план
        var basePlane = new PlaneModel
        {
            Name = ProjectConstants.DefaultBaseFloorName,
            Origin = new Point3D(0, 0, 0),
            RelationMode = PlaneRelationMode.BaseFoundation,
            Normal = new Vector3D(0, 0, 1),
            AxisX = new Vector3D(1, 0, 0),
            AxisY = new Vector3D(0, 1, 0)
        };
        Planes.Add(basePlane);
        ActivePlaneId = basePlane.Id;
    }

    public PlaneModel GetActivePlane()
    {
        EnsureDefaultPlane();
        // EnsureDefaultPlane has already made ActivePlaneId match a plane, so the lookup normally
        // succeeds and Planes[0] is only a fallback.
        return Planes.FirstOrDefault(IsActivePlane) ?? Planes[0];
    }

    private void EnsureDefaultPlane()
    {
        // The public setter allows Planes to be null, so the collection is recreated before any
        // indexing.
        if (Planes == null)
        {
            Planes = new ObservableCollection<PlaneModel>();
        }

        if (Planes.Count == 0)
        {
            var basePlane = new PlaneModel
            {
                Name = ProjectConstants.DefaultBaseFloorName,
                Origin = new Point3D(0, 0, 0),
                RelationMode = PlaneRelationMode.BaseFoundation
            };
            Planes.Add(basePlane);
            ActivePlaneId = basePlane.Id;
            return;
        }

        // A dangling Id, for example one left after the active plane was removed from Planes, is
        // moved to the first plane.
        if (ActivePlaneId == Guid.Empty || !Planes.Any(plane => plane.Id == ActivePlaneId))
        {
            ActivePlaneId = Planes[0].Id;
        }
    }

    /// <summary>
    /// Перестраивает ссылочные связи между объектами в памяти (Plane, StartNode, EndNode).
    /// Вызывается после загрузки проекта.
    /// </summary>
    public void ResolveLinks()
    {
        EnsureDefaultPlane();
        // Planes[0] is the fallback for every node, line, contour and dimension whose PlaneId is
        // unknown. It need not be the BaseFoundation plane.
        var basePlane = Planes[0];
        // ToDictionary throws on duplicate keys, so plane Ids and node Ids must be unique before
        // this runs.
        var planesDict = Planes.ToDictionary(p => p.Id);
        var dictNodes = Nodes.ToDictionary(n => n.Id);

        foreach (var node in Nodes)
        {
            if (!planesDict.TryGetValue(node.PlaneId, out var nodePlane))
            {
                nodePlane = basePlane;
                node.PlaneId = basePlane.Id;
            }
            node.Plane = nodePlane;
            // Clearing first lets LinkLine rebuild ConnectedLines from scratch, so lines no longer
            // in Lines do not stay attached to a node.
            node.ConnectedLines.Clear();
        }

        // The indexer is used instead of Add, so duplicate line Ids do not throw; the later line
        // overwrites the earlier one.
        var linesDict = new Dictionary<Guid, LineModel>();
        foreach (var line in Lines)
        {
            LinkLine(line, planesDict, dictNodes, basePlane);
            linesDict[line.Id] = line;
        }

        foreach (var contour in Contours)
        {
            for (int i = 0; i < contour.Lines.Count; i++)
            {
                var contourLine = contour.Lines[i];
                if (contourLine == null)
                {
                    continue;
                }

                // A contour line whose Id is already registered is swapped for the registered
                // instance, so the contour and Lines share one object. An unknown line is linked
                // and registered, so later contours with the same Id reuse it.
                if (linesDict.TryGetValue(contourLine.Id, out var existing))
                {
                    if (!ReferenceEquals(contourLine, existing))
                    {
                        contour.Lines[i] = existing;
                    }
                }
                else
                {
                    LinkLine(contourLine, planesDict, dictNodes, basePlane);
                    linesDict[contourLine.Id] = contourLine;
                }
            }

            // Lines were linked above, so their PlaneId is valid. If every entry is null the Id
            // stays empty and the contour falls back to the base plane below.
            if (contour.PlaneId == Guid.Empty && contour.Lines.Count > 0)
            {
                contour.PlaneId = contour.Lines.FirstOrDefault(l => l != null)?.PlaneId ?? Guid.Empty;
            }

            // An empty or unknown PlaneId yields null here, which selects the base plane.
            var plane = planesDict.GetValueOrDefault(contour.PlaneId) ?? basePlane;
            contour.Plane = plane;
            if (contour.PlaneId != plane.Id)
            {
                contour.PlaneId = plane.Id;
            }
        }

        // Blocks must share the same BlockModel instance as CustomBlocks, so a duplicate with the
        // same Id is swapped for the CustomBlocks entry.
        var customBlocksDict = CustomBlocks.DistinctBy(b => b.Id).ToDictionary(b => b.Id);
        // DistinctBy above keeps the first CustomBlocks entry per Id, so ToDictionary does not
        // throw. Blocks entries with no matching custom block are left unchanged.
        for (int i = 0; i < Blocks.Count; i++)
        {
            if (customBlocksDict.TryGetValue(Blocks[i].Id, out var customBlock) && !ReferenceEquals(Blocks[i], customBlock))
            {
                Blocks[i] = customBlock;
            }
        }

        // Dimensions only have their PlaneId repaired; no plane reference is assigned.
        foreach (var dimension in Dimensions)
        {
            if (!planesDict.ContainsKey(dimension.PlaneId))
            {
                dimension.PlaneId = basePlane.Id;
            }
        }

        // This must run last because the leveling pass reads line.Plane, which LinkLine has just
        // set.
        RecalculatePlaneElevationsAndLeveling();
    }

    /// <summary>
    /// Assigns the plane, normalizes openings, connects the line to its start and end nodes, and
    /// syncs AttachedNodes, falling back to basePlane for an unknown plane Id.
    /// </summary>
    private static void LinkLine(LineModel line, Dictionary<Guid, PlaneModel> planesDict,
        Dictionary<Guid, NodeModel> nodesDict, PlaneModel basePlane)
    {
        if (!planesDict.TryGetValue(line.PlaneId, out var plane))
        {
            plane = basePlane;
            line.PlaneId = basePlane.Id;
        }

        line.Plane = plane;

        if (line.Openings == null)
        {
            line.Openings = new ObservableCollection<OpeningModel>();
        }
        else if (line.IsBalconyRailing && line.Openings.Count > 0)
        {
            // Балконное ограждение не является реальной стеной здания,
            // поэтому его проемы удаляются.
            line.Openings.Clear();
        }

        // A node Id that is not found leaves StartNode or EndNode as they were; they are not
        // cleared.
        bool startFound = nodesDict.TryGetValue(line.StartNodeId, out var start);
        bool endFound = nodesDict.TryGetValue(line.EndNodeId, out var end);

        if (startFound) line.StartNode = start!;
        if (endFound) line.EndNode = end!;

        // The Contains check keeps a node from listing the same line instance twice.
        if (startFound && !start!.ConnectedLines.Contains(line))
        {
            start.ConnectedLines.Add(line);
        }

        if (endFound && !end!.ConnectedLines.Contains(line))
        {
            end.ConnectedLines.Add(line);
        }

        // Список присоединенных узлов пересобирается только при фактическом
        // расхождении с найденными начальным и конечным узлами.
        int expectedAttachedCount = (startFound ? 1 : 0) + (endFound ? 1 : 0);
        // AttachedNodes is expected to hold start at index 0 and then end. If only the end node is
        // found, the count must be 1 and end must sit at index 0.
        bool attachedListMatches = line.AttachedNodes.Count == expectedAttachedCount
            && (!startFound || ReferenceEquals(line.AttachedNodes[0], start))
            && (!endFound || ReferenceEquals(line.AttachedNodes[startFound ? 1 : 0], end));
        // On any mismatch the list is rebuilt in start-then-end order.
        if (!attachedListMatches)
        {
            line.AttachedNodes.Clear();
            if (startFound) line.AttachedNodes.Add(start!);
            if (endFound) line.AttachedNodes.Add(end!);
        }
    }

    /// <summary>
    /// Пересчитывает Z-координаты и подбор подливки для дочерних планов на основе отметок родительских.
    /// </summary>
    public void RecalculatePlaneElevationsAndLeveling()
    {
        EnsureDefaultPlane();
        var planesDict = Planes.ToDictionary(p => p.Id);
        var basePlane = Planes[0];

        // Планы перекрытия строго автоматически изменяют свои отметки по высоте под родителем
        foreach (var plane in Planes)
        {
            // Only NextFloorOverSlab planes with IsAutoElevation are moved; manually placed planes
            // keep their ElevationZ.
            if (plane.RelationMode == PlaneRelationMode.NextFloorOverSlab && plane.IsAutoElevation)
            {
                // A missing or unknown ParentPlaneId makes the first plane the parent.
                var parentPlane = plane.ParentPlaneId.HasValue && planesDict.TryGetValue(plane.ParentPlaneId.Value, out var p) ? p : basePlane;
                var parentWalls = Lines.Where(l => l.PlaneId == parentPlane.Id && !l.IsAuxiliary && l.IsMasonryWall).ToList();
                // Если на родительском плане нет линий с ролью стены,
                // учитываются все неслужебные линии плана.
                if (parentWalls.Count == 0)
                {
                    parentWalls = Lines.Where(l => l.PlaneId == parentPlane.Id && !l.IsAuxiliary).ToList();
                }
                // The slab sits on the tallest parent wall. For example, parent at 0 with walls
                // 2800 and 3000 high gives 3000, and a 200 slab puts the plane at 3200. With no
                // lines, a default course stack is assumed.
                double wallMaxZ = parentWalls.Count > 0
                    ? parentWalls.Max(l => parentPlane.ElevationZ + l.Height)
                    : parentPlane.ElevationZ + ProjectConstants.DefaultCourseCount * ProjectConstants.CourseHeight;

                // When StructuralSettings is null the comparison is false, so a missing or
                // non-positive thickness falls back to 200.
                double slabThickness = StructuralSettings?.MonolithicSlabThicknessMm > 0 ? StructuralSettings.MonolithicSlabThicknessMm : 200;
                double targetZ = wallMaxZ + slabThickness;
                // A difference of 0.05 or less is treated as equal and the value is not rewritten.
                if (Math.Abs(plane.ElevationZ - targetZ) > 0.05)
                {
                    plane.ElevationZ = targetZ;
                }
            }
        }

        // Расчет подливочного ряда на ступенчатых уровнях
        foreach (var line in Lines)
        {
            // Plane can be null if ResolveLinks has not linked this line yet, so the first plane
            // is used.
            var plane = line.Plane ?? basePlane;
            if (plane.RelationMode == PlaneRelationMode.SteppedLevel && plane.UseRalmebexLevelingCourse && line.BlockSystem == DaltaZo.Core.Primitives.BlockSystemType.DaltaZo)
            {
                var parentPlane = plane.ParentPlaneId.HasValue && planesDict.TryGetValue(plane.ParentPlaneId.Value, out var p) ? p : basePlane;
                double unitH = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;

                double offsetZ = plane.ElevationZ - parentPlane.ElevationZ;
                // This is a non-negative modulo. With unitH 200 and offset -50: -50 % 200 = -50,
                // +200 = 150, % 200 = 150. An offset of 450 gives 50.
                double mod = ((offsetZ % unitH) + unitH) % unitH;
                // Within 1 of a course boundary, no leveling is added. mod 150 gives 50 and mod 50
                // gives 150, but mod 0 or 199.5 gives 0.
                double levelingH = mod > 1.0 && Math.Abs(unitH - mod) > 1.0 ? Math.Round(unitH - mod, 0) : 0;

                line.LevelingCourseHeight = levelingH;
            }
            else
            {
                // Every other line is reset to 0, so a line no longer on a qualifying stepped
                // level loses its leveling course.
                line.LevelingCourseHeight = 0;
            }
        }
    }

    private bool IsActivePlane(PlaneModel plane) => plane.Id == ActivePlaneId;

    /// <summary>
    /// ActivePlane is excluded from JSON. Each read goes through GetActivePlane, which can add a
    /// plane or change ActivePlaneId.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public PlaneModel ActivePlane => GetActivePlane();
}
