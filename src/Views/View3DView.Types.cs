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
        /// State of one navigation-cube hit test: the view (bvg), the distance of the nearest cube
        /// part found so far (bvh) and that part (bvi); bvj is the hit-test callback that keeps the
        /// nearest part.
        /// </summary>
        private sealed class et
        {
            public View3DView bvg;
            public double bvh;
            public SurfaceInfo bvi;

            public HitTestResultBehavior bvj(HitTestResult result)
            {
                if (result is RayMeshGeometry3DHitTestResult meshHit
                    && meshHit.ModelHit is GeometryModel3D model
                    && bvg.bnf.TryGetValue(model, out SurfaceInfo part)
                    && meshHit.DistanceToRayOrigin < bvh)
                {
                    bvh = meshHit.DistanceToRayOrigin;
                    bvi = part;
                }

                return HitTestResultBehavior.Continue;
            }
        }
    }
}
