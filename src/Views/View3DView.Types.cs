using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DaltaZo.Views
{
    public partial class View3DView
    {
        /// <summary>A stair path line shown in the stair overlay.</summary>
        private sealed class StairPathLine
        {
        }

        /// <summary>An anchor marker on the wall border overlay.</summary>
        private sealed class WallBorderAnchorMarker
        {
        }

        /// <summary>A boundary marker of the wall placement workspace.</summary>
        private sealed class WallWorkspaceBoundary
        {
        }

        /// <summary>
        /// State of one navigation-cube hit test: the view, the distance of the nearest cube part
        /// found so far and that part; KeepNearestHit is the hit-test callback that keeps the
        /// nearest part.
        /// </summary>
        private sealed class CubeHitTestState
        {
            public View3DView View;
            public double NearestDistance;
            public SurfaceInfo NearestPart;

            public HitTestResultBehavior KeepNearestHit(HitTestResult result)
            {
                if (result is RayMeshGeometry3DHitTestResult meshHit
                    && meshHit.ModelHit is GeometryModel3D model
                    && View._cubeParts.TryGetValue(model, out SurfaceInfo part)
                    && meshHit.DistanceToRayOrigin < NearestDistance)
                {
                    NearestDistance = meshHit.DistanceToRayOrigin;
                    NearestPart = part;
                }

                return HitTestResultBehavior.Continue;
            }
        }
    }
}
