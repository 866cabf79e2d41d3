/*
 * Builds a clickable navigation cube in its own viewport, CubeViewport, and links it to the main
 * camera. BuildCube fills CubeModelGroup with 26 pieces (six labelled faces, twelve bevelled edges
 * and eight corner triangles) plus a compass disc. It records each piece's model, materials,
 * outward normal, preferred up vector and display name in _cubeParts. SyncCubeCamera makes the
 * cube camera look from the same direction as the main camera. The mouse handlers share
 * _isCubeDragging, _cubeDragAnchor, _cubePressPoint and _hoveredCubePart: a press starts a drag,
 * moves either go to OrbitCamera or update hover highlighting, and a release near the press point
 * hit-tests the cube and passes the picked piece to AnimateCameraToFace.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace DaltaZo.Views
{
  public partial class View3DView : UserControl
  {
    /// <summary>
    /// Faces lie on the planes ±0.700 as squares of half-size 0.555, and the edges and corners fill
    /// the gaps between neighbouring faces. Both collections are cleared first, so calling this
    /// again does not stack duplicate models or leave stale entries in _cubeParts.
    /// </summary>
    private void BuildCube()
    {
      CubeModelGroup.Children.Clear();
      _cubeParts.Clear();

      // Each call passes a texture label, a hover display name, four corners, an outward normal
      // and a preferred up vector. This face lies on y = -0.700 and faces -Y; the next five face
      // +Y, +X, -X, +Z and -Z.
      AddFace(
  d.uc.iil(), d.uc.iim(),
  new Point3D(-0.555, -0.700, 0.555),
  new Point3D(0.555, -0.700, 0.555),
  new Point3D(0.555, -0.700, -0.555),
  new Point3D(-0.555, -0.700, -0.555),
  new Vector3D(0.0, -1.0, 0.0),
  new Vector3D(0.0, 0.0, 1.0));

      AddFace(
  d.uc.iin(), d.uc.iio(),
  new Point3D(0.555, 0.700, 0.555),
  new Point3D(-0.555, 0.700, 0.555),
  new Point3D(-0.555, 0.700, -0.555),
  new Point3D(0.555, 0.700, -0.555),
  new Vector3D(0.0, 1.0, 0.0),
  new Vector3D(0.0, 0.0, 1.0));

      AddFace(
  d.uc.iip(), d.uc.iiq(),
  new Point3D(0.700, -0.555, 0.555),
  new Point3D(0.700, 0.555, 0.555),
  new Point3D(0.700, 0.555, -0.555),
  new Point3D(0.700, -0.555, -0.555),
  new Vector3D(1.0, 0.0, 0.0),
  new Vector3D(0.0, 0.0, 1.0));

      AddFace(
  d.uc.iir(), d.uc.iis(),
  new Point3D(-0.700, 0.555, 0.555),
  new Point3D(-0.700, -0.555, 0.555),
  new Point3D(-0.700, -0.555, -0.555),
  new Point3D(-0.700, 0.555, -0.555),
  new Vector3D(-1.0, 0.0, 0.0),
  new Vector3D(0.0, 0.0, 1.0));

      // The ±Z faces take a Y-based preferred up, because the Z axis that the other four faces use
      // is parallel to their normal.
      AddFace(
  d.uc.iit(), d.uc.iiu(),
  new Point3D(-0.555, 0.555, 0.700),
  new Point3D(0.555, 0.555, 0.700),
  new Point3D(0.555, -0.555, 0.700),
  new Point3D(-0.555, -0.555, 0.700),
  new Vector3D(0.0, 0.0, 1.0),
  new Vector3D(0.0, 1.0, 0.0));

      AddFace(
  d.uc.iiv(), d.uc.iiw(),
  new Point3D(-0.555, -0.555, -0.700),
  new Point3D(0.555, -0.555, -0.700),
  new Point3D(0.555, 0.555, -0.700),
  new Point3D(-0.555, 0.555, -0.700),
  new Vector3D(0.0, 0.0, -1.0),
  new Vector3D(0.0, -1.0, 0.0));

      // All twelve edges share one pair of materials and all eight corners share another. This
      // works because hovering replaces the Material of a single model and never changes the
      // shared material itself.
      Material edgeMaterial = CreateEdgeMaterial(
  Color.FromRgb(200, 210, 218),
  Color.FromRgb(182, 194, 204),
  Color.FromRgb(55, 71, 79),
  false);

      Material cornerMaterial = CreateEdgeMaterial(
  Color.FromRgb(186, 198, 208),
  Color.FromRgb(168, 182, 194),
  Color.FromRgb(55, 71, 79),
  true);

      Material edgeHoverMaterial = CreateEdgeMaterial(
  Color.FromRgb(79, 195, 247),
  Color.FromRgb(3, 169, 244),
  Color.FromRgb(1, 87, 155),
  false);

      Material cornerHoverMaterial = CreateEdgeMaterial(
  Color.FromRgb(79, 195, 247),
  Color.FromRgb(3, 169, 244),
  Color.FromRgb(1, 87, 155),
  true);

      // Looping over -1 and +1 twice gives four sign pairs, so each of the three edge loops below
      // adds four strips.
      int[] signs = { -1, +1 };

      foreach (int s in signs)
        foreach (int t in signs)
        {
          // These are the edges parallel to X, bridging the y = s·0.700 face and the z = t·0.700
          // face. For s = -1, t = +1 the normal (0,-1,1) is normalized in AddEdge to about
          // (0,-0.707,0.707). The name joins a Y-side piece and a Z-side piece with d.uc.ihe().
          AddEdge(
    new Point3D(-0.555, s * 0.700, t * 0.555),
    new Point3D(+0.555, s * 0.700, t * 0.555),
    new Point3D(+0.555, s * 0.555, t * 0.700),
    new Point3D(-0.555, s * 0.555, t * 0.700),
    new Vector3D(0.0, s, t),
    new Vector3D(0.0, 0.0, 1.0),
    (s < 0 ? d.uc.iim() : d.uc.iio()) + d.uc.ihe() + (t > 0 ? d.uc.iiy() : d.uc.iix()),
    edgeMaterial,
    edgeHoverMaterial);
        }

      foreach (int s in signs)
        foreach (int t in signs)
        {
          AddEdge(
    new Point3D(s * 0.700, -0.555, t * 0.555),
    new Point3D(s * 0.700, +0.555, t * 0.555),
    new Point3D(s * 0.555, +0.555, t * 0.700),
    new Point3D(s * 0.555, -0.555, t * 0.700),
    new Vector3D(s, 0.0, t),
    new Vector3D(0.0, 0.0, 1.0),
    (s < 0 ? d.uc.iis() : d.uc.iiq()) + d.uc.ihe() + (t > 0 ? d.uc.iiy() : d.uc.iix()),
    edgeMaterial,
    edgeHoverMaterial);
        }

      foreach (int s in signs)
        foreach (int t in signs)
        {
          // These are the edges parallel to Z, bridging the x and y faces. The name is built
          // Y-side first (chosen by t), then X-side (chosen by s), in the same order the corner
          // names use.
          AddEdge(
    new Point3D(s * 0.700, t * 0.555, -0.555),
    new Point3D(s * 0.700, t * 0.555, +0.555),
    new Point3D(s * 0.555, t * 0.700, +0.555),
    new Point3D(s * 0.555, t * 0.700, -0.555),
    new Vector3D(s, t, 0.0),
    new Vector3D(0.0, 0.0, 1.0),
    (t < 0 ? d.uc.iim() : d.uc.iio()) + d.uc.ihe() + (s < 0 ? d.uc.iis() : d.uc.iiq()),
    edgeMaterial,
    edgeHoverMaterial);
        }

      // Each corner is a triangle joining the nearest corners of three faces. For example, all
      // signs +1 gives (0.700,0.555,0.555), (0.555,0.700,0.555) and (0.555,0.555,0.700), with
      // normal (1,1,1) normalized to about (0.577,0.577,0.577).
      foreach (int sx in signs)
        foreach (int sy in signs)
          foreach (int sz in signs)
          {
            AddCorner(
      new Point3D(sx * 0.700, sy * 0.555, sz * 0.555),
      new Point3D(sx * 0.555, sy * 0.700, sz * 0.555),
      new Point3D(sx * 0.555, sy * 0.555, sz * 0.700),
      new Vector3D(sx, sy, sz),
      new Vector3D(0.0, 0.0, 1.0),
      (sy < 0 ? d.uc.iim() : d.uc.iio()) + d.uc.ihe() +
      (sx < 0 ? d.uc.iis() : d.uc.iiq()) + d.uc.ihe() +
      (sz > 0 ? d.uc.iiy() : d.uc.iix()),
      cornerMaterial,
      cornerHoverMaterial);
          }

      // The compass goes into CubeModelGroup but not into _cubeParts.
      AddCompass(0.700);
    }

    /// <summary>
    /// The texture coordinates map p0..p3 in order to the bitmap's top-left, top-right,
    /// bottom-right and bottom-left, so the corner order decides which way the label reads on the
    /// face.
    /// </summary>
    private void AddFace(
  string label,
  string displayName,
  Point3D p0,
  Point3D p1,
  Point3D p2,
  Point3D p3,
  Vector3D normal,
  Vector3D preferredUp)
    {
      MeshGeometry3D mesh = new MeshGeometry3D();

      mesh.Positions.Add(p0);
      mesh.Positions.Add(p1);
      mesh.Positions.Add(p2);
      mesh.Positions.Add(p3);

      mesh.TextureCoordinates.Add(new Point(0.0, 0.0));
      mesh.TextureCoordinates.Add(new Point(1.0, 0.0));
      mesh.TextureCoordinates.Add(new Point(1.0, 1.0));
      mesh.TextureCoordinates.Add(new Point(0.0, 1.0));

      // WPF treats a triangle as front-facing when (p1-p0)×(p2-p0) points toward the viewer, and
      // the index order is reversed when that cross product opposes the outward normal. For the -Y
      // face, (1.11,0,0)×(1.11,0,-1.11) = (0,1.2321,0), which dotted with (0,-1,0) is negative, so
      // the else branch runs. With BackMaterial null, a wrong winding would leave the face
      // invisible from outside.
      if (
  Vector3D.DotProduct(
    Vector3D.CrossProduct(p1 - p0, p2 - p0),
    normal) >= 0.0)
      {
        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(1);
        mesh.TriangleIndices.Add(2);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(3);
      }
      else
      {
        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(1);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(3);
        mesh.TriangleIndices.Add(2);
      }

      // Both textures carry the same label: the first is the resting look and the second is what
      // SetHoveredPart swaps in.
      Material defaultMaterial = CreateFaceMaterial(
  label,
  Color.FromRgb(230, 235, 240),
  Color.FromRgb(206, 214, 222),
  Color.FromRgb(55, 71, 79),
  Color.FromRgb(24, 34, 42));

      Material hoverMaterial = CreateFaceMaterial(
  label,
  Color.FromRgb(100, 195, 250),
  Color.FromRgb(41, 162, 238),
  Color.FromRgb(1, 87, 155),
  Color.FromRgb(8, 36, 68));

      GeometryModel3D model = new GeometryModel3D
      {
        Geometry = mesh,
        Material = defaultMaterial,
        BackMaterial = null
      };

      Vector3D outward = normal;
      outward.Normalize();

      SurfaceInfo part = new SurfaceInfo
      {
        Model = model,
        DefaultMaterial = defaultMaterial,
        HoverMaterial = hoverMaterial,
        OutwardNormal = outward,
        PreferredUp = preferredUp,
        DisplayName = displayName
      };

      // Keying by model lets a part be looked up from its GeometryModel3D, and the indexer
      // overwrites rather than throws on a repeated key.
      _cubeParts[model] = part;
      CubeModelGroup.Children.Add(model);
    }

    /// <summary>
    /// Works like AddFace, but the caller supplies the materials. The 512×68 edge bitmap keeps a
    /// thin border along the long strip.
    /// </summary>
    private void AddEdge(
  Point3D p0,
  Point3D p1,
  Point3D p2,
  Point3D p3,
  Vector3D normal,
  Vector3D preferredUp,
  string displayName,
  Material defaultMaterial,
  Material hoverMaterial)
    {
      MeshGeometry3D mesh = new MeshGeometry3D();

      mesh.Positions.Add(p0);
      mesh.Positions.Add(p1);
      mesh.Positions.Add(p2);
      mesh.Positions.Add(p3);

      mesh.TextureCoordinates.Add(new Point(0.0, 0.0));
      mesh.TextureCoordinates.Add(new Point(1.0, 0.0));
      mesh.TextureCoordinates.Add(new Point(1.0, 1.0));
      mesh.TextureCoordinates.Add(new Point(0.0, 1.0));

      if (
  Vector3D.DotProduct(
    Vector3D.CrossProduct(p1 - p0, p2 - p0),
    normal) >= 0.0)
      {
        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(1);
        mesh.TriangleIndices.Add(2);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(3);
      }
      else
      {
        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(1);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(3);
        mesh.TriangleIndices.Add(2);
      }

      GeometryModel3D model = new GeometryModel3D
      {
        Geometry = mesh,
        Material = defaultMaterial,
        BackMaterial = null
      };

      Vector3D outward = normal;
      outward.Normalize();

      SurfaceInfo part = new SurfaceInfo
      {
        Model = model,
        DefaultMaterial = defaultMaterial,
        HoverMaterial = hoverMaterial,
        OutwardNormal = outward,
        PreferredUp = preferredUp,
        DisplayName = displayName
      };

      _cubeParts[model] = part;
      CubeModelGroup.Children.Add(model);
    }

    /// <summary>
    /// Handles a single triangle. Its texture coordinates match the triangle CreateEdgeMaterial
    /// draws on a 72-pixel bitmap: 0.5·72 = 36, 0.04·72 ≈ 3 and 0.96·72 ≈ 69, so the painted
    /// outline follows the mesh edges.
    /// </summary>
    private void AddCorner(
  Point3D p0,
  Point3D p1,
  Point3D p2,
  Vector3D normal,
  Vector3D preferredUp,
  string displayName,
  Material defaultMaterial,
  Material hoverMaterial)
    {
      MeshGeometry3D mesh = new MeshGeometry3D();

      mesh.Positions.Add(p0);
      mesh.Positions.Add(p1);
      mesh.Positions.Add(p2);

      mesh.TextureCoordinates.Add(new Point(0.500, 0.040));
      mesh.TextureCoordinates.Add(new Point(0.960, 0.960));
      mesh.TextureCoordinates.Add(new Point(0.040, 0.960));

      if (
  Vector3D.DotProduct(
    Vector3D.CrossProduct(p1 - p0, p2 - p0),
    normal) >= 0.0)
      {
        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(1);
        mesh.TriangleIndices.Add(2);
      }
      else
      {
        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(1);
      }

      GeometryModel3D model = new GeometryModel3D
      {
        Geometry = mesh,
        Material = defaultMaterial,
        BackMaterial = null
      };

      Vector3D outward = normal;
      outward.Normalize();

      SurfaceInfo part = new SurfaceInfo
      {
        Model = model,
        DefaultMaterial = defaultMaterial,
        HoverMaterial = hoverMaterial,
        OutwardNormal = outward,
        PreferredUp = preferredUp,
        DisplayName = displayName
      };

      _cubeParts[model] = part;
      CubeModelGroup.Children.Add(model);
    }

    /// <summary>
    /// Draws a square 2.92 units wide at z = -halfSize - 0.050, which is -0.750 for 0.700, just
    /// below the -Z face so the two surfaces do not coincide.
    /// </summary>
    private void AddCompass(double halfSize)
    {
      double z = -halfSize - 0.050;

      MeshGeometry3D mesh = new MeshGeometry3D();

      mesh.Positions.Add(new Point3D(-1.460,  1.460, z));
      mesh.Positions.Add(new Point3D( 1.460,  1.460, z));
      mesh.Positions.Add(new Point3D( 1.460, -1.460, z));
      mesh.Positions.Add(new Point3D(-1.460, -1.460, z));

      mesh.TextureCoordinates.Add(new Point(0.0, 0.0));
      mesh.TextureCoordinates.Add(new Point(1.0, 0.0));
      mesh.TextureCoordinates.Add(new Point(1.0, 1.0));
      mesh.TextureCoordinates.Add(new Point(0.0, 1.0));

      // For these corners (p1-p0)×(p2-p0) points along -Z, so the order 0,2,1 turns the front side
      // toward +Z. BackMaterial is also set, so the disc shows from both sides.
      mesh.TriangleIndices.Add(0);
      mesh.TriangleIndices.Add(2);
      mesh.TriangleIndices.Add(1);

      mesh.TriangleIndices.Add(0);
      mesh.TriangleIndices.Add(3);
      mesh.TriangleIndices.Add(2);

      double center = 256.0;

      DrawingVisual visual = new DrawingVisual();

      using (DrawingContext dc = visual.RenderOpen())
      {
        // The ring is the band between radii 188 and 234 pixels around the centre of the 512-pixel
        // texture.
        CombinedGeometry ring = new CombinedGeometry(
    GeometryCombineMode.Exclude,
    new EllipseGeometry(new Point(center, center), 234.0, 234.0),
    new EllipseGeometry(new Point(center, center), 188.0, 188.0));

        SolidColorBrush ringFill = new SolidColorBrush(Color.FromArgb(190, 55, 71, 79));
        Pen ringPen = new Pen(new SolidColorBrush(Color.FromArgb(220, 120, 144, 156)), 2.0);

        dc.DrawGeometry(ringFill, ringPen, ring);

        Pen tickPen = new Pen(
    new SolidColorBrush(Color.FromArgb(185, 176, 190, 197)),
    2.0);

        // Ticks are drawn every 15° except at multiples of 90, which gives 20 ticks. Those at
        // multiples of 45 start at radius 195 instead of 203, so they come out longer.
        for (int angle = 0; angle < 360; angle += 15)
        {
          if (angle % 90 == 0)
            continue;

          double radians = angle * Math.PI / 180.0;

          double innerRadius = angle % 45 == 0 ? 195.0 : 203.0;
          double outerRadius = 225.0;

          Point start = new Point(center + innerRadius * Math.Cos(radians), center + innerRadius * Math.Sin(radians));
          Point end = new Point(center + outerRadius * Math.Cos(radians), center + outerRadius * Math.Sin(radians));

          dc.DrawLine(tickPen, start, end);
        }

        // Labels sit at radius 211, midway across the band. Texture (0,0) maps to mesh corner
        // (-1.460, 1.460), so the top of the bitmap faces +Y: this label in its own color lands on
        // the +Y side, then come -Y, +X and -X.
        DrawCompassLabel(dc, d.uc.iiz(), new Point(center, center - 211.0),
  Color.FromRgb(255, 202, 40));
        DrawCompassLabel(dc, d.uc.ija(), new Point(center, center + 211.0),
  Color.FromRgb(224, 232, 238));
        DrawCompassLabel(dc, d.uc.ijb(), new Point(center + 211.0, center),
  Color.FromRgb(224, 232, 238));
        DrawCompassLabel(dc, d.uc.ijc(), new Point(center - 211.0, center),
  Color.FromRgb(224, 232, 238));
      }

      // At 96 DPI one drawing unit equals one pixel, so the coordinates above fit the 512×512
      // bitmap exactly.
      RenderTargetBitmap bitmap = new RenderTargetBitmap(
  512,
  512,
  96.0,
  96.0,
  PixelFormats.Pbgra32);

      bitmap.Render(visual);
      bitmap.Freeze();

      ImageBrush brush = new ImageBrush(bitmap);
      RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
      brush.Freeze();

      // The emissive layer adds the texture colors independently of scene lighting, so the compass
      // stays visible where lights leave it dark.
      MaterialGroup material = new MaterialGroup();
      material.Children.Add(new DiffuseMaterial(brush));
      material.Children.Add(new EmissiveMaterial(brush));
      material.Freeze();

      CubeModelGroup.Children.Add(new GeometryModel3D
      {
        Geometry = mesh,
        Material = material,
        BackMaterial = material
      });
    }

    /// <summary>
    /// Centres the text on the point by shifting it left by half its measured width and up by half
    /// its height.
    /// </summary>
    private static void DrawCompassLabel(
  DrawingContext dc,
  string text,
  Point center,
  Color color)
    {
      FormattedText formatted = new FormattedText(
  text,
  CultureInfo.GetCultureInfo(d.uc.ijd()),
  FlowDirection.LeftToRight,
  new Typeface(
    new FontFamily(d.uc.hej()),
    FontStyles.Normal,
    FontWeights.Normal,
    FontStretches.Normal),
  33.0,
  new SolidColorBrush(color),
  1.0);

      dc.DrawText(
  formatted,
  new Point(
    center.X - formatted.Width * 0.5,
    center.Y - formatted.Height * 0.5));
    }

    private static Material CreateEdgeMaterial(
  Color startColor,
  Color endColor,
  Color borderColor,
  bool isCorner)
    {
      int width = isCorner ? 72 : 512;
      int height = isCorner ? 72 : 68;

      DrawingVisual visual = new DrawingVisual();

      using (DrawingContext dc = visual.RenderOpen())
      {
        LinearGradientBrush fill = new LinearGradientBrush(
    startColor,
    endColor,
    new Point(0.0, 0.0),
    new Point(1.0, 1.0));

        // Round joins extend the stroke at most 1.5 pixels past each vertex, which the 3-pixel
        // inset of the triangle's points leaves room for.
        Pen border = new Pen(new SolidColorBrush(borderColor), 3.0)
        {
          LineJoin = PenLineJoin.Round
        };

        if (isCorner)
        {
          StreamGeometry triangle = new StreamGeometry();

          using (StreamGeometryContext context = triangle.Open())
          {
            context.BeginFigure(new Point(width * 0.5, 3.0), true, true);
            context.LineTo(new Point(width - 3.0, height - 3.0), true, false);
            context.LineTo(new Point(3.0, height - 3.0), true, false);
          }

          dc.DrawGeometry(fill, border, triangle);
        }
        else
        {
          // The rectangle is inset by half the pen width, so the stroke stays inside the bitmap:
          // for an edge, x runs from 1.5 to 510.5 and the stroke covers 0 to 512.
          dc.DrawRectangle(
      fill,
      border,
      new Rect(1.5, 1.5, width - 3.0, height - 3.0));
        }
      }

      RenderTargetBitmap bitmap = new RenderTargetBitmap(
  width,
  height,
  96.0,
  96.0,
  PixelFormats.Pbgra32);

      bitmap.Render(visual);
      bitmap.Freeze();

      ImageBrush brush = new ImageBrush(bitmap);
      RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
      brush.Freeze();

      DiffuseMaterial material = new DiffuseMaterial(brush);
      material.Freeze();

      return material;
    }

    /// <summary>
    /// Text starts at size 104 and shrinks only if it is wider than 409.6 pixels. For example, a
    /// 512-pixel-wide label scales to 104·409.6/512 = 83.2 and is then measured again. Height is
    /// never checked.
    /// </summary>
    private static Material CreateFaceMaterial(
  string text,
  Color startColor,
  Color endColor,
  Color borderColor,
  Color textColor)
    {
      DrawingVisual visual = new DrawingVisual();

      using (DrawingContext dc = visual.RenderOpen())
      {
        LinearGradientBrush fill = new LinearGradientBrush(
    startColor,
    endColor,
    new Point(0.0, 0.0),
    new Point(1.0, 1.0));

        Pen border = new Pen(new SolidColorBrush(borderColor), 3.0);

        dc.DrawRectangle(
    fill,
    border,
    new Rect(1.5, 1.5, 509.0, 509.0));

        Typeface typeface = new Typeface(
    new FontFamily(d.uc.hej()),
    FontStyles.Normal,
    FontWeights.Normal,
    FontStretches.Normal);

        double fontSize = 104.0;

        FormattedText formatted = new FormattedText(
    text,
    CultureInfo.GetCultureInfo(d.uc.ijd()),
    FlowDirection.LeftToRight,
    typeface,
    fontSize,
    new SolidColorBrush(textColor),
    1.0);

        double maxWidth = 512.0 * 0.80;

        if (formatted.Width > maxWidth)
        {
          fontSize *= maxWidth / formatted.Width;

          formatted = new FormattedText(
      text,
      CultureInfo.GetCultureInfo(d.uc.ijd()),
      FlowDirection.LeftToRight,
      typeface,
      fontSize,
      new SolidColorBrush(textColor),
      1.0);
        }

        double x = (512.0 - formatted.Width) * 0.5;
        double y = (512.0 - formatted.Height) * 0.5;

        dc.DrawText(
    formatted,
    new Point(x, y));
      }

      RenderTargetBitmap bitmap = new RenderTargetBitmap(
  512,
  512,
  96.0,
  96.0,
  PixelFormats.Pbgra32);

      bitmap.Render(visual);
      bitmap.Freeze();

      ImageBrush brush = new ImageBrush(bitmap);
      RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
      brush.Freeze();

      DiffuseMaterial material = new DiffuseMaterial(brush);
      material.Freeze();

      return material;
    }

    private void OnCameraChanged(object sender, RoutedEventArgs e)
    {
      SyncCubeCamera();
    }

    /// <summary>
    /// Places the cube camera at -5·look with LookDirection 5·look, so it always aims at the
    /// origin. For example, look (0,1,0) gives position (0,-5,0). Only the direction and up vector
    /// are copied; the main camera's position is not.
    /// </summary>
    private void SyncCubeCamera()
    {
      ProjectionCamera camera = MainViewport?.Camera;

      if (camera == null || CubeCamera == null)
        return;

      Vector3D look = camera.LookDirection;

      // A squared length below 1e-6 means a vector shorter than 0.001, and normalizing a zero
      // vector would give NaN components. The up vector falls back to +Z for the same reason.
      if (look.LengthSquared < 0.000001)
        return;

      look.Normalize();

      Vector3D up = camera.UpDirection;

      if (up.LengthSquared < 0.000001)
        up = new Vector3D(0.0, 0.0, 1.0);

      up.Normalize();

      const double distance = 5.0;

      CubeCamera.Position = new Point3D(
  -(look.X * distance),
  -(look.Y * distance),
  -(look.Z * distance));

      CubeCamera.LookDirection = new Vector3D(
  look.X * distance,
  look.Y * distance,
  look.Z * distance);

      CubeCamera.UpDirection = up;
    }

    /// <summary>
    /// While dragging, a move of more than 2 pixels goes to OrbitCamera scaled by 0.85, so 10
    /// pixels right becomes (8.5, 0). The anchor then resets so each call gets only new motion, and
    /// the return skips hover updates. Smaller moves fall through to hover highlighting.
    /// </summary>
    private void OnCubeMouseMove(object sender, MouseEventArgs e)
    {
      if (
  e.LeftButton == MouseButtonState.Pressed &&
  _isCubeDragging)
      {
        Point current = e.GetPosition(CubeViewport);
        Vector delta = current - _cubeDragAnchor;

        if (delta.Length > 2.0)
        {
          OrbitCamera(
            delta.X * 0.85,
            delta.Y * 0.85);

          _cubeDragAnchor = current;
          return;
        }
      }

      Point pos = e.GetPosition(CubeViewport);
      SurfaceInfo hovered = FindPartAt(pos);
      SetHoveredPart(hovered);
    }

    /// <summary>
    /// Leaving ends any drag, so a release outside the viewport cannot leave _isCubeDragging set.
    /// It also clears the highlight.
    /// </summary>
    private void OnCubeMouseLeave(object sender, MouseEventArgs e)
    {
      _isCubeDragging = false;
      SetHoveredPart(null);
    }

    private void OnCubeMouseLeftButtonDown(
      object sender,
      MouseButtonEventArgs e)
    {
      // The anchor moves during a drag but the press point does not. Marking the event handled
      // stops it from routing further.
      _cubeDragAnchor = e.GetPosition(CubeViewport);
      _cubePressPoint = _cubeDragAnchor;
      _isCubeDragging = true;
      e.Handled = true;
    }

    private void OnCubeMouseLeftButtonUp(
      object sender,
      MouseButtonEventArgs e)
    {
      Point position = e.GetPosition(CubeViewport);
      // Distance is measured from the press point; 5 px or less counts as a pick.
      bool isClick =
        (position - _cubePressPoint).Length <= 5.0;

      // Because the click test uses the fixed press point, a drag that returns to within 5 pixels
      // of where it started still counts as a pick.
      _isCubeDragging = false;

      if (isClick)
      {
        SurfaceInfo part = FindPartAt(position);

        // If no part is found, the camera is left untouched.
        if (part != null)
          AnimateCameraToFace(part);
      }

      e.Handled = true;
    }

  private SurfaceInfo FindPartAt(Point pos)
{
  CubeHitTestState hitState = new CubeHitTestState();
  hitState.View = this;
  hitState.NearestPart = null;
  // NearestPart starts null; it is what the method returns if the hit test sets nothing.
  hitState.NearestDistance = double.MaxValue;

  // The hit test has no filter, and each result goes to KeepNearestHit on the state object, which
  // carries a reference to this view. NearestDistance starts at double.MaxValue, so any real
  // distance is smaller.
  VisualTreeHelper.HitTest(
    CubeViewport,
    null,
    hitState.KeepNearestHit,
    new PointHitTestParameters(pos));

    return hitState.NearestPart;
  }

    /// <summary>
    /// At most one part shows its hover material at a time, because the previous part gets its
    /// default back before the next one changes. The early return skips reassigning on every move
    /// over the same part, and null empties the hover text.
    /// </summary>
    private void SetHoveredPart(SurfaceInfo part)
    {
      if (ReferenceEquals(_hoveredCubePart, part))
        return;

      if (_hoveredCubePart != null)
        _hoveredCubePart.Model.Material =
    _hoveredCubePart.DefaultMaterial;

      _hoveredCubePart = part;

      if (_hoveredCubePart != null)
      {
        _hoveredCubePart.Model.Material =
    _hoveredCubePart.HoverMaterial;

        CubeHoverText.Text = _hoveredCubePart.DisplayName;
      }
      else
      {
        CubeHoverText.Text = string.Empty;
      }
    }
  }
}
