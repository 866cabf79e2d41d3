using System.Windows.Media.Media3D;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Pre-computed mesh and wireframe geometry data of a block.
/// </summary>
public class BlockGeometryData
{
    /// <summary>
    /// Both start as empty instances rather than null until geometry is assigned.
    /// </summary>
    public MeshGeometry3D Mesh { get; set; } = new();
    public Point3DCollection Wireframe { get; set; } = new();
}
