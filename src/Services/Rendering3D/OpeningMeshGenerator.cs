/*
 * Turns an opening description into a WPF 3D model built only from axis-aligned boxes. X runs
 * across the width centred on zero, Y runs through the wall depth centred on zero, and Z rises
 * from the opening bottom at zero. BuildOpening screens the input and picks a window, door or gate
 * builder, and the door builders share BuildDoorLeafLayout to split their clear width into leaves.
 * Each builder appends boxes through BuildBox and AddQuad into several meshes, one per material,
 * and only then hands each mesh to AddMesh, which freezes it and pairs it with a frozen material.
 * No state is kept between calls, so every call returns a new group.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DaltaZo.Models;

namespace DaltaZo.Services.Rendering3D
{
    public static class OpeningMeshGenerator
    {
        public static Model3DGroup BuildOpening(OpeningModel opening)
        {
            // A null opening, a NaN size, or a width or height of 20 or less gives an empty group
            // rather than null, so the result can be added to a scene without a check.
            if (opening == null || double.IsNaN(opening.Width) || double.IsNaN(opening.Height) || opening.Width <= 20 || opening.Height <= 20)
            {
                return new Model3DGroup();
            }

            // Unknown opening types also fall through to an empty group.
            return opening.Type switch
            {
                OpeningType.Window => BuildWindow(opening),
                OpeningType.Door => BuildDoor(opening),
                OpeningType.Gate => BuildGate(opening),
                _ => new Model3DGroup()
            };
        }

        /// <summary>
        /// Builds a fixed outer frame, vertical mullions, and one sash with its glazing per light;
        /// the worked numbers below follow a 1200 x 1400 window.
        /// </summary>
        private static Model3DGroup BuildWindow(OpeningModel opening)
        {
            var group = new Model3DGroup();
            var outerFrame = new MeshGeometry3D();
            var sashFrame = new MeshGeometry3D();
            var glazing = new MeshGeometry3D();

            double w = opening.Width;
            double h = opening.Height;
            // Frame member width is 12% of the shorter side, capped at 60: the example gets
            // min(60, 144) = 60.
            double frame = Math.Min(60, Math.Min(w, h) * 0.12);
            double depth = 150;

            double halfW = w * 0.5;
            // Jambs run the full height at each side, while head and sill sit between them (width
            // w - 2 * frame), so the four members meet without overlapping.
            BuildBox(outerFrame, new Point3D(-halfW + frame * 0.5, 0, h * 0.5), frame, depth, h);
            BuildBox(outerFrame, new Point3D(halfW - frame * 0.5, 0, h * 0.5), frame, depth, h);
            BuildBox(outerFrame, new Point3D(0, 0, frame * 0.5), w - 2 * frame, depth, frame);
            BuildBox(outerFrame, new Point3D(0, 0, h - frame * 0.5), w - 2 * frame, depth, frame);

            // Clear opening inside the frame, floored at 12; the example gives 1080 x 1280.
            double innerClearWidth = Math.Max(12, w - 2 * frame);
            double innerClearHeight = Math.Max(12, h - 2 * frame);

            // Plan divisions follow the opening's scale: compact windows use one
            // or two lights, large bays use three.
            int lightCount = w >= 1700 ? 3 : (w > 1000 ? 2 : 1);

            // The example has 2 lights (over 1000, under 1700). Mullions are 8% of the clear width
            // capped at 48, and the leaves share what remains: (1080 - 48) / 2 = 516.
            double mullionWidth = Math.Min(48, innerClearWidth * 0.08);
            double leafWidth = Math.Max(8, (innerClearWidth - (lightCount - 1) * mullionWidth) / lightCount);
            // leafLeft is the left edge of the clear opening, and leaves and mullions are laid out
            // from it left to right as leaf, mullion, leaf.
            double leafLeft = -innerClearWidth * 0.5;

            for (int mullion = 1; mullion < lightCount; mullion++)
            {
                // Centre of the mullion that follows the given number of leaves: for mullion 1 in
                // the example, -540 + 516 + 24 = 0, the exact middle. Mullions are 88% as deep as
                // the frame.
                double centerX = leafLeft + mullion * leafWidth + (mullion - 0.5) * mullionWidth;
                BuildBox(
                    outerFrame,
                    new Point3D(centerX, 0, h * 0.5),
                    mullionWidth,
                    depth * 0.88,
                    innerClearHeight);
            }

            // Sash thickness is 18% of the smaller leaf side, at least 4. The ClampPositive call
            // reduces to min(34, sashFrameThickness): the example gives 0.18 * 516 = 92.88, so
            // sash members are 34 wide.
            double sashFrameThickness = Math.Max(4, Math.Min(leafWidth, innerClearHeight) * 0.18);
            double sashMemberWidth = ClampPositive(34, Math.Min(18, sashFrameThickness), sashFrameThickness);
            for (int sashIndex = 0; sashIndex < lightCount; sashIndex++)
            {
                // Centre of sash i: skip i leaves and i mullions from leafLeft, then add half a
                // leaf, which gives -282 and 282 in the example. Each sash is 4 narrower and 4
                // shorter than its leaf and 56 deep, inside the 150-deep frame.
                double centerX = leafLeft + sashIndex * (leafWidth + mullionWidth) + leafWidth * 0.5;
                BuildRectangularFrame(
                    sashFrame,
                    centerX,
                    0,
                    h * 0.5,
                    leafWidth - 4,
                    56,
                    innerClearHeight - 4,
                    sashMemberWidth);

                // Glass fills the leaf minus two sash members (516 - 68 = 448 wide in the
                // example), floored at 4, as a thin 14-deep box centred in the wall.
                double glassWidth = Math.Max(4, leafWidth - 2 * sashMemberWidth);
                double glassHeight = Math.Max(4, innerClearHeight - 2 * sashMemberWidth);
                BuildBox(
                    glazing,
                    new Point3D(centerX, 0, h * 0.5),
                    glassWidth,
                    14,
                    glassHeight);
            }

            // Meshes are added only after all their boxes exist, because AddMesh freezes each mesh
            // and a frozen mesh can take no more positions.
            AddMesh(group, outerFrame,
                CreateFrozenMaterial(Color.FromRgb(50, 55, 60), 20), isTwoSided: false);
            AddMesh(group, sashFrame,
                CreateFrozenMaterial(Color.FromRgb(64, 70, 78), 25), isTwoSided: false);
            // Glass is translucent and drawn two-sided so its inner faces still show through the
            // front faces.
            AddMesh(group, glazing, CreateGlassMaterial(Color.FromArgb(135, 173, 218, 240)), isTwoSided: true);

            return group;
        }

        /// <summary>
        /// Interior and balcony kinds get their own builders; every other DoorKind value, including
        /// Entrance, uses the entrance builder.
        /// </summary>
        private static Model3DGroup BuildDoor(OpeningModel opening)
        {
            return opening.DoorKind switch
            {
                DoorKind.Interior => BuildInteriorDoor(opening),
                DoorKind.Balcony => BuildBalconyDoor(opening),
                _ => BuildEntranceDoor(opening)
            };
        }

        /// <summary>
        /// Splits a clear width into one or two leaves centred on X = 0. The choice uses the raw
        /// opening width, not the clear width. The list is ordered left to right, and the door
        /// builders rely on leaves[0] being the left leaf when they place a central mullion.
        /// </summary>
        private static List<DoorLeafSpec> BuildDoorLeafLayout(
            double clearWidth,
            DoorKind doorKind,
            double openingWidth)
        {
            // The gap at each outer edge and the gap between leaves are 4% of the clear width,
            // capped at 4 and 6.
            double edgeGap = Math.Min(4, clearWidth * 0.04);
            double mullionWidth = Math.Min(6, clearWidth * 0.04);
            double innerClearWidth = Math.Max(12, clearWidth - 2 * edgeGap);

            // Openings narrower than 1200 mm get a single leaf.
            if (openingWidth < 1200)
            {
                // One primary leaf fills the inner clear width and is hinged on its +X edge.
                return new List<DoorLeafSpec>
                {
                    new(0, innerClearWidth, true, 1)
                };
            }

            // Entrance doors from 1200 up to 1450 wide get an unequal pair; every other two-leaf
            // case falls through to the equal pair below.
            if (doorKind == DoorKind.Entrance && openingWidth < 1450)
            {
                // A wide active leaf next to a narrow fixed leaf.
                double totalPairWidth = Math.Max(24, innerClearWidth - mullionWidth);
                // For a 1300 x 2100 entrance: clearWidth 1184, edge gap 4, mullion 6,
                // innerClearWidth 1176, so the pair shares 1170. The active leaf aims for 65%
                // (760.5), kept between min(820, 55%) = 643.5 and the width that leaves 240 for
                // the fixed leaf (930).
                double primaryMinimumWidth = Math.Min(820, totalPairWidth * 0.55);
                // When the pair is too narrow to leave 240 for the fixed leaf, the maximum is
                // lifted to the minimum, and the active leaf takes the minimum width.
                double primaryMaximumWidth = Math.Max(primaryMinimumWidth, totalPairWidth - 240);
                double primaryWidth = ClampPositive(
                    totalPairWidth * 0.65,
                    primaryMinimumWidth,
                    primaryMaximumWidth);
                // The fixed leaf takes the rest: 1170 - 760.5 = 409.5.
                double secondaryWidth = Math.Max(12, totalPairWidth - primaryWidth);

                // Leaves are placed from the inner left edge: fixed leaf centre -588 + 204.75 =
                // -383.25, then the 6 gap, then the active leaf centre at 207.75. The fixed leaf
                // is on the left and hinged on its left edge (-1); the active leaf hinges on its
                // right edge (+1).
                double leftEdge = -clearWidth * 0.5 + edgeGap;
                double secondaryCenter = leftEdge + secondaryWidth * 0.5;
                double primaryCenter = leftEdge + secondaryWidth + mullionWidth + primaryWidth * 0.5;

                return new List<DoorLeafSpec>
                {
                    new(secondaryCenter, secondaryWidth, false, -1),
                    new(primaryCenter, primaryWidth, true, 1)
                };
            }

            // Equal pair: each leaf gets half of the inner clear width minus the central gap, and
            // the centres sit half a leaf plus half a gap either side of zero. The left leaf is
            // passive and the right one is primary, and both hinge on their outer edges.
            double masterWidth = Math.Max(
                10,
                (innerClearWidth - mullionWidth) * 0.5);
            double offset = (masterWidth + mullionWidth) * 0.5;

            return new List<DoorLeafSpec>
            {
                new(-offset, masterWidth, false, -1),
                new(offset, masterWidth, true, 1)
            };
        }

        /// <summary>
        /// Entrance door: a deep frame with casings, a visible sill, one or two thick leaves with
        /// raised panels, hinges, and a lever handle, with a key cylinder on tall enough primary
        /// leaves.
        /// </summary>
        private static Model3DGroup BuildEntranceDoor(OpeningModel opening)
        {
            var group = new Model3DGroup();
            var frameMesh = new MeshGeometry3D();
            var sillMesh = new MeshGeometry3D();
            var doorMesh = new MeshGeometry3D();
            var panelMesh = new MeshGeometry3D();
            var hardwareMesh = new MeshGeometry3D();

            double w = opening.Width;
            double h = opening.Height;
            // Frame width reduces to min(58, 12% of the shorter side), at least 4; a 1300 x 2100
            // door gets min(58, 156) = 58.
            double frameW = Math.Max(4, Math.Min(w, h) * 0.12);
            double frame = ClampPositive(58, Math.Min(35, frameW), frameW);
            double depth = 150;
            // Sill height is 4% of the height, capped at 26.
            double sillH = Math.Min(26, h * 0.04);

            BuildDoorFrame(frameMesh, w, h, frame, depth, Math.Min(46, w * 0.15), 12);
            // The sill is 8 wider than the clear opening and 8 deeper than the frame, so it runs 4
            // into each jamb and stands 4 proud of each wall face.
            BuildBox(sillMesh, new Point3D(0, 0, sillH * 0.5), Math.Max(8, w - 2 * frame + 8), depth + 8, sillH);

            double clearWidth = Math.Max(16, w - 2 * frame);
            // A gap of up to 3 separates the leaf from the sill and from the head. For height
            // 2100: leafBottom 26 + 3 = 29, leafHeight 2100 - 58 - 29 - 3 = 2010, centre Z 1034.
            double leafBottom = sillH + Math.Min(3, h * 0.02);
            double leafHeight = Math.Max(16, h - frame - leafBottom - Math.Min(3, h * 0.02));
            double leafCenterZ = leafBottom + leafHeight * 0.5;
            double leafDepth = 64;
            // Passing the raw width w selects a single, unequal or equal layout; Entrance is
            // passed so the unequal pair can apply.
            var leaves = BuildDoorLeafLayout(
                clearWidth,
                DoorKind.Entrance,
                w);

            if (leaves.Count == 2)
            {
                // The right edge of the left leaf plus 3 lands on the gap centre when the gap is
                // its full 6: in the example, -383.25 + 204.75 + 3 = -175.5. The post goes into
                // the frame mesh, so it takes the frame colour.
                double mullionX = leaves[0].CenterX + leaves[0].Width * 0.5 + 3;
                BuildBox(frameMesh, new Point3D(mullionX, 0, leafCenterZ), Math.Min(18, clearWidth * 0.08), leafDepth + 8, leafHeight);
            }

            foreach (var leaf in leaves)
            {
                // The leaf slab comes first; panels and hardware are layered onto it.
                BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, leafCenterZ), leaf.Width, leafDepth, leafHeight);

                // Stiles are 18% of the leaf, held between 65 and 125. The example active leaf
                // gets 125, which leaves a panel zone 510.5 wide.
                double stileWidth = ClampPositive(leaf.Width * 0.18, 65, 125);
                double panelWidth = leaf.Width - 2 * stileWidth;
                // 260 of the leaf height is kept as margin; panels start 130 above the leaf
                // bottom, so the margin splits evenly between top and bottom.
                double panelZoneHeight = leafHeight - 260;
                if (panelWidth >= 90 && panelZoneHeight >= 360)
                {
                    // Leaves 1750 tall or more get three panels, shorter ones two. For the
                    // example: (1750 - 2 * 55) / 3 = 546.67 per panel.
                    int panelCount = leafHeight >= 1750 ? 3 : 2;
                    double panelGap = 55;
                    double panelHeight = (panelZoneHeight - (panelCount - 1) * panelGap) / panelCount;
                    double firstPanelBottom = leafBottom + 130;
                    for (int panel = 0; panel < panelCount; panel++)
                    {
                        double panelCenterZ = firstPanelBottom + panel * (panelHeight + panelGap) + panelHeight * 0.5;
                        // Panel boxes are 10 deeper than the leaf, standing 5 proud of each face.
                        // Large panels also get a field in the leaf colour, 22 smaller on every
                        // side and 14 deeper, so it stands 2 beyond the panel.
                        BuildBox(panelMesh, new Point3D(leaf.CenterX, 0, panelCenterZ), panelWidth, leafDepth + 10, panelHeight);
                        if (panelWidth >= 160 && panelHeight >= 140)
                        {
                            BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, panelCenterZ), panelWidth - 44, leafDepth + 14, panelHeight - 44);
                        }
                    }
                }

                if (leaf.Width >= 180 && leafHeight >= 360)
                {
                    // Hinges go 6 in from the edge named by HingeSideSign, on the +Y face only
                    // (centred 8 beyond it), at 18% and 82% of the leaf height, and at most 95
                    // tall.
                    double hingeX = leaf.CenterX + leaf.HingeSideSign * (leaf.Width * 0.5 - 6);
                    BuildBox(hardwareMesh, new Point3D(hingeX, leafDepth * 0.5 + 8, leafBottom + leafHeight * 0.18), 16, 18, Math.Min(95, leafHeight * 0.2));
                    BuildBox(hardwareMesh, new Point3D(hingeX, leafDepth * 0.5 + 8, leafBottom + leafHeight * 0.82), 16, 18, Math.Min(95, leafHeight * 0.2));

                    if (leaf.IsPrimaryLeaf)
                    {
                        // The handle goes on the edge opposite the hinges, inset by min(95, 25% of
                        // the leaf width); the example active leaf puts it at 207.75 - (380.25 -
                        // 95) = -77.5.
                        int cutoutSide = -leaf.HingeSideSign;
                        double handleX = leaf.CenterX + cutoutSide * Math.Max(0, leaf.Width * 0.5 - Math.Min(95, leaf.Width * 0.25));
                        double handleOffset = Math.Min(180, leafHeight * 0.45);
                        // Handle height targets an absolute Z of 1020 from the opening bottom,
                        // kept min(180, 45% of the leaf height) away from each leaf end. Leaves
                        // under 500 tall get no key cylinder.
                        double handleZ = ClampPositive(1020, leafBottom + handleOffset, leafBottom + leafHeight - handleOffset);
                        // -cutoutSide equals HingeSideSign, so the lever points from the latch
                        // edge toward the hinges, across the leaf.
                        BuildDoorHandle(hardwareMesh, handleX, handleZ, leafDepth, -cutoutSide, leafHeight >= 500);
                    }
                }
            }

            AddMesh(group, frameMesh, CreateFrozenMaterial(Color.FromRgb(42, 47, 54), 30), isTwoSided: false);
            AddMesh(group, sillMesh, CreateFrozenMaterial(Color.FromRgb(170, 178, 186), 55), isTwoSided: false);
            AddMesh(group, doorMesh, CreateFrozenMaterial(Color.FromRgb(82, 54, 40), 22), isTwoSided: false);
            AddMesh(group, panelMesh, CreateFrozenMaterial(Color.FromRgb(54, 35, 26), 18), isTwoSided: false);
            AddMesh(group, hardwareMesh, CreateFrozenMaterial(Color.FromRgb(205, 212, 220), 75), isTwoSided: false);
            return group;
        }

        /// <summary>
        /// Interior door: a slimmer frame with casings, no sill, and a recessed slab framed by
        /// full-depth stiles and rails. It has two panels split by a middle rail and a plain lever
        /// on every leaf big enough, primary or not.
        /// </summary>
        private static Model3DGroup BuildInteriorDoor(OpeningModel opening)
        {
            var group = new Model3DGroup();
            var frameMesh = new MeshGeometry3D();
            var doorMesh = new MeshGeometry3D();
            var panelMesh = new MeshGeometry3D();
            var hardwareMesh = new MeshGeometry3D();

            double w = opening.Width;
            double h = opening.Height;
            double frameW = Math.Max(4, Math.Min(w, h) * 0.1);
            // Frame width reduces to min(44, 10% of the shorter side); a 900 x 2100 door gets
            // min(44, 90) = 44.
            double frame = ClampPositive(44, Math.Min(28, frameW), frameW);
            double depth = 140;

            BuildDoorFrame(frameMesh, w, h, frame, depth, Math.Min(52, w * 0.15), 10);

            double clearWidth = Math.Max(16, w - 2 * frame);
            // Floor gap is 4% of the height, capped at 10. Leaf height drops the head, the floor
            // gap and a top gap of up to 3: 2100 - 44 - 10 - 3 = 2043.
            double floorGap = Math.Min(10, h * 0.04);
            double leafHeight = Math.Max(16, h - frame - floorGap - Math.Min(3, h * 0.02));
            double leafCenterZ = floorGap + leafHeight * 0.5;
            double leafDepth = 42;
            var leaves = BuildDoorLeafLayout(
                clearWidth,
                DoorKind.Interior,
                w);

            if (leaves.Count == 2)
            {
                double mullionX = leaves[0].CenterX + leaves[0].Width * 0.5 + 3;
                // Same mullion placement as the entrance door, with a thinner post capped at 14.
                BuildBox(frameMesh, new Point3D(mullionX, 0, leafCenterZ), Math.Min(14, clearWidth * 0.08), leafDepth + 6, leafHeight);
            }

            foreach (var leaf in leaves)
            {
                // The slab is only 68% as deep as the stiles and rails that follow, so those
                // members stand out from it on both faces.
                BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, leafCenterZ), leaf.Width, leafDepth * 0.68, leafHeight);

                // Stiles aim for 18% of the leaf between 65 and 115, but both limits are capped at
                // 35% of the leaf, so two stiles never exceed 70% of it. The 900 example has clear
                // width 812 and a leaf of 804, giving stiles of 115.
                double stileLimit = Math.Max(4, leaf.Width * 0.35);
                double stileWidth = ClampPositive(leaf.Width * 0.18, Math.Min(65, stileLimit), Math.Min(115, stileLimit));
                // Rail heights scale with the leaf and are capped; at 2043 they are 115 top, 170
                // bottom and 95 middle.
                double topRailHeight = Math.Min(115, leafHeight * 0.12);
                double bottomRailHeight = Math.Min(170, leafHeight * 0.16);
                double middleRailHeight = Math.Min(95, leafHeight * 0.1);

                BuildBox(doorMesh, new Point3D(leaf.CenterX - leaf.Width * 0.5 + stileWidth * 0.5, 0, leafCenterZ), stileWidth, leafDepth, leafHeight);
                BuildBox(doorMesh, new Point3D(leaf.CenterX + leaf.Width * 0.5 - stileWidth * 0.5, 0, leafCenterZ), stileWidth, leafDepth, leafHeight);
                BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, floorGap + bottomRailHeight * 0.5), Math.Max(2, leaf.Width - 2 * stileWidth), leafDepth, bottomRailHeight);
                BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, floorGap + leafHeight - topRailHeight * 0.5), Math.Max(2, leaf.Width - 2 * stileWidth), leafDepth, topRailHeight);

                double panelWidth = leaf.Width - 2 * stileWidth;
                double panelZoneHeight = leafHeight - topRailHeight - bottomRailHeight;
                if (panelWidth >= 70 && panelZoneHeight >= 320)
                {
                    // The lower panel takes 34% of what is left after the middle rail: (1758 - 95)
                    // * 0.34 = 565.42 lower and 1097.58 upper in the example.
                    double lowerPanelHeight = (panelZoneHeight - middleRailHeight) * 0.34;
                    double upperPanelHeight = panelZoneHeight - middleRailHeight - lowerPanelHeight;
                    double middleRailZ = floorGap + bottomRailHeight + lowerPanelHeight + middleRailHeight * 0.5;
                    BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, middleRailZ), panelWidth, leafDepth, middleRailHeight);

                    if (panelWidth >= 110)
                    {
                        double lowerPanelZ = floorGap + bottomRailHeight + lowerPanelHeight * 0.5;
                        double upperPanelZ = middleRailZ + middleRailHeight * 0.5 + upperPanelHeight * 0.5;
                        // Panels are inset 17 per side and floored at 40 and 60 high. At 86% of
                        // the leaf depth they sit between the slab and the rails.
                        BuildBox(panelMesh, new Point3D(leaf.CenterX, 0, lowerPanelZ), panelWidth - 34, leafDepth * 0.86, Math.Max(40, lowerPanelHeight - 34));
                        BuildBox(panelMesh, new Point3D(leaf.CenterX, 0, upperPanelZ), panelWidth - 34, leafDepth * 0.86, Math.Max(60, upperPanelHeight - 34));
                    }
                }

                if (leaf.Width >= 180 && leafHeight >= 320)
                {
                    int cutoutSide = -leaf.HingeSideSign;
                    // The handle inset from the latch edge is 62% of the stile, capped at 62; the
                    // example puts it 402 - 62 = 340 from the leaf centre.
                    double handleX = leaf.CenterX + cutoutSide * Math.Max(0, leaf.Width * 0.5 - Math.Min(62, stileWidth * 0.62));
                    double handleOffset = Math.Min(160, leafHeight * 0.45);
                    // Same height rule as the entrance door, targeting 1000.
                    double handleZ = ClampPositive(1000, floorGap + handleOffset, floorGap + leafHeight - handleOffset);
                    BuildDoorHandle(hardwareMesh, handleX, handleZ, leafDepth, -cutoutSide, false);
                }
            }

            AddMesh(group, frameMesh, CreateFrozenMaterial(Color.FromRgb(162, 120, 82), 18), isTwoSided: false);
            AddMesh(group, doorMesh, CreateFrozenMaterial(Color.FromRgb(198, 154, 108), 22), isTwoSided: false);
            AddMesh(group, panelMesh, CreateFrozenMaterial(Color.FromRgb(176, 132, 88), 20), isTwoSided: false);
            AddMesh(group, hardwareMesh, CreateFrozenMaterial(Color.FromRgb(212, 198, 168), 70), isTwoSided: false);
            return group;
        }

        /// <summary>
        /// Balcony door: a light frame with a full-depth threshold and no casings, glazed leaves
        /// with profile frames, a seal around each pane, and a handle on the primary leaf only.
        /// </summary>
        private static Model3DGroup BuildBalconyDoor(OpeningModel opening)
        {
            var group = new Model3DGroup();
            var frameMesh = new MeshGeometry3D();
            var doorMesh = new MeshGeometry3D();
            var sealMesh = new MeshGeometry3D();
            var windowMesh = new MeshGeometry3D();
            var hardwareMesh = new MeshGeometry3D();

            double w = opening.Width;
            double h = opening.Height;
            double frameW = Math.Max(4, Math.Min(w, h) * 0.11);
            // Frame width reduces to min(56, 11% of the shorter side); threshold height is 6% of
            // the height, capped at 42.
            double frame = ClampPositive(56, Math.Min(34, frameW), frameW);
            double depth = 140;
            double sillH = Math.Min(42, h * 0.06);
            double halfW = w * 0.5;

            // Balcony thresholds are intentionally explicit and model-visible.
            BuildBox(frameMesh, new Point3D(-halfW + frame * 0.5, 0, h * 0.5), frame, depth, h);
            BuildBox(frameMesh, new Point3D(halfW - frame * 0.5, 0, h * 0.5), frame, depth, h);
            // The threshold spans the full frame depth between the jambs. The frame is drawn here
            // instead of through BuildDoorFrame, so no casings are added.
            BuildBox(frameMesh, new Point3D(0, 0, sillH * 0.5), Math.Max(4, w - 2 * frame), depth, sillH);
            BuildBox(frameMesh, new Point3D(0, 0, h - frame * 0.5), Math.Max(4, w - 2 * frame), depth, frame);

            double clearWidth = Math.Max(16, w - 2 * frame);
            double leafBottom = sillH + Math.Min(2, h * 0.02);
            // Gaps of up to 2 sit above the threshold and under the head. For 900 x 2200: frame
            // 56, threshold 42, leafBottom 44, leafHeight 2200 - 56 - 44 - 2 = 2098.
            double leafHeight = Math.Max(16, h - frame - leafBottom - Math.Min(2, h * 0.02));
            double leafCenterZ = leafBottom + leafHeight * 0.5;
            double leafDepth = 68;
            var leaves = BuildDoorLeafLayout(
                clearWidth,
                DoorKind.Balcony,
                w);

            if (leaves.Count == 2)
            {
                double mullionX = leaves[0].CenterX + leaves[0].Width * 0.5 + 3;
                // The central post goes into the door mesh, taking the leaf colour, and is capped
                // at 22.
                BuildBox(doorMesh, new Point3D(mullionX, 0, leafCenterZ), Math.Min(22, clearWidth * 0.08), leafDepth + 4, leafHeight);
            }

            foreach (var leaf in leaves)
            {
                // Profile width aims for 14% of the leaf between 54 and 76, both limits capped at
                // 35% of the leaf's smaller side. The 780-wide example leaf gets 76, leaving
                // glazing of 628 x 1946.
                double profileLimit = Math.Max(4, Math.Min(leaf.Width, leafHeight) * 0.35);
                double profileWidth = ClampPositive(leaf.Width * 0.14, Math.Min(54, profileLimit), Math.Min(76, profileLimit));
                BuildRectangularFrame(doorMesh, leaf.CenterX, 0, leafCenterZ, leaf.Width, leafDepth, leafHeight, profileWidth);

                double glazedWidth = Math.Max(6, leaf.Width - 2 * profileWidth);
                double glazedHeight = Math.Max(6, leafHeight - 2 * profileWidth);
                // The transom bar is 85% of the profile, capped at 56.
                double transomHeight = Math.Min(56, profileWidth * 0.85);

                // A transom splits the glazing only on leaves at least 1200 tall whose glazing
                // exceeds the bar by more than 480.
                if (leafHeight >= 1200 && glazedHeight > transomHeight + 480)
                {
                    // The lower pane aims for 34% of the leaf height, at least 240, and at most
                    // what leaves 220 for the upper pane. Example: 713.32 lower and 1946 - 713.32
                    // - 56 = 1176.68 upper.
                    double lowerPaneHeight = ClampPositive(leafHeight * 0.34, 240, glazedHeight - transomHeight - 220);
                    double upperPaneHeight = Math.Max(120, glazedHeight - lowerPaneHeight - transomHeight);
                    double lowerPaneCenterZ = leafBottom + profileWidth + lowerPaneHeight * 0.5;
                    double transomCenterZ = leafBottom + profileWidth + lowerPaneHeight + transomHeight * 0.5;
                    double upperPaneCenterZ = transomCenterZ + transomHeight * 0.5 + upperPaneHeight * 0.5;

                    BuildBox(doorMesh, new Point3D(leaf.CenterX, 0, transomCenterZ), glazedWidth, leafDepth * 0.92, transomHeight);
                    // Each pane gets an 8-wide, 28-deep seal frame and an 18-deep glass box 7
                    // smaller per side, both centred on the same point.
                    BuildRectangularFrame(sealMesh, leaf.CenterX, 0, lowerPaneCenterZ, glazedWidth, 28, lowerPaneHeight, 8);
                    BuildRectangularFrame(sealMesh, leaf.CenterX, 0, upperPaneCenterZ, glazedWidth, 28, upperPaneHeight, 8);
                    BuildBox(windowMesh, new Point3D(leaf.CenterX, 0, lowerPaneCenterZ), Math.Max(6, glazedWidth - 14), 18, Math.Max(6, lowerPaneHeight - 14));
                    BuildBox(windowMesh, new Point3D(leaf.CenterX, 0, upperPaneCenterZ), Math.Max(6, glazedWidth - 14), 18, Math.Max(6, upperPaneHeight - 14));
                }
                else
                {
                    // Single pane: on small leaves the seal member shrinks to a quarter of the
                    // smaller glazed side.
                    BuildRectangularFrame(sealMesh, leaf.CenterX, 0, leafCenterZ, glazedWidth, 28, glazedHeight, Math.Min(8, Math.Min(glazedWidth, glazedHeight) * 0.25));
                    BuildBox(windowMesh, new Point3D(leaf.CenterX, 0, leafCenterZ), Math.Max(4, glazedWidth - 14), 18, Math.Max(4, glazedHeight - 14));
                }

                if (leaf.IsPrimaryLeaf && leaf.Width >= 180 && leafHeight >= 360)
                {
                    int cutoutSide = -leaf.HingeSideSign;
                    // The handle is centred on the latch-side profile.
                    double handleX = leaf.CenterX + cutoutSide * (leaf.Width * 0.5 - profileWidth * 0.5);
                    double handleOffset = Math.Min(180, leafHeight * 0.45);
                    double handleZ = ClampPositive(1020, leafBottom + handleOffset, leafBottom + leafHeight - handleOffset);
                    BuildDoorHandle(hardwareMesh, handleX, handleZ, leafDepth, -cutoutSide, false);
                }
            }

            AddMesh(group, frameMesh, CreateFrozenMaterial(Color.FromRgb(234, 238, 242), 35), isTwoSided: false);
            AddMesh(group, doorMesh, CreateFrozenMaterial(Color.FromRgb(245, 248, 250), 40), isTwoSided: false);
            AddMesh(group, sealMesh, CreateFrozenMaterial(Color.FromRgb(62, 70, 78), 15), isTwoSided: false);
            AddMesh(group, windowMesh, CreateGlassMaterial(Color.FromArgb(120, 155, 215, 245)), isTwoSided: true);
            AddMesh(group, hardwareMesh, CreateFrozenMaterial(Color.FromRgb(185, 195, 205), 75), isTwoSided: false);
            return group;
        }

        /// <summary>
        /// Gate: two posts and a top beam, with horizontal slats filling the space below the beam
        /// from Z = 0. There is no bottom member.
        /// </summary>
        private static Model3DGroup BuildGate(OpeningModel opening)
        {
            var group = new Model3DGroup();
            var frameMesh = new MeshGeometry3D();
            var slatMesh = new MeshGeometry3D();

            double w = opening.Width;
            double h = opening.Height;
            // Post width is 12% of the shorter side, capped at 100.
            double frameW = Math.Min(100, Math.Min(w, h) * 0.12);
            double depth = 200;

            BuildBox(frameMesh, new Point3D(-w / 2 + frameW * 0.5, 0, h * 0.5), frameW, depth, h);
            BuildBox(frameMesh, new Point3D(w / 2 - frameW * 0.5, 0, h * 0.5), frameW, depth, h);
            BuildBox(frameMesh, new Point3D(0, 0, h - frameW * 0.5), w - 2 * frameW, depth, frameW);

            double innerW = Math.Max(12, w - 2 * frameW);
            // Only the top beam is taken from the height, since there is no bottom member.
            double innerH = Math.Max(12, h - frameW);
            // One slat per full 500 of inner height plus one, and at least two; the cast
            // truncates. For 3000 x 2000: innerH 1900 gives 3 + 1 = 4 slats, each space 475
            // holding a 469 slat, with gaps of 6.
            int slatCount = Math.Max(2, (int)(innerH / 500) + 1);
            double slatSpace = innerH / slatCount;
            for (int slat = 0; slat < slatCount; slat++)
            {
                // Slat centres start half a space above Z = 0: 237.5, 712.5, and so on.
                double slatCenter = slat * slatSpace + slatSpace * 0.5;
                BuildBox(slatMesh, new Point3D(0, 0, slatCenter), innerW - 10, 50, Math.Max(4, slatSpace - 6));
            }

            AddMesh(group, frameMesh, CreateFrozenMaterial(Color.FromRgb(40, 44, 48), 25), false);
            AddMesh(group, slatMesh, CreateFrozenMaterial(Color.FromRgb(190, 196, 202), 30), false);
            return group;
        }

        /// <summary>
        /// Clamps value to [fallback, maxValue], replacing NaN or infinite values with fallback.
        /// When maxValue is below fallback it returns maxValue, which also keeps Math.Clamp from
        /// throwing on min &gt; max; ClampPositive(34, 18, 10) gives 10. Calls shaped
        /// ClampPositive(c, Math.Min(k, x), x) with k &lt; c reduce to min(c, x) for finite x.
        /// </summary>
        private static double ClampPositive(double value, double fallback, double maxValue)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
            if (maxValue < fallback) return maxValue;
            return Math.Clamp(value, fallback, maxValue);
        }

        /// <summary>
        /// Adds two full-height jambs and a head between them. If casingWidth is at least 8, it
        /// also adds a set of casings on each wall face.
        /// </summary>
        private static void BuildDoorFrame(
            MeshGeometry3D mesh,
            double width,
            double height,
            double frameWidth,
            double depth,
            double casingWidth,
            double casingThickness)
        {
            double halfWidth = width * 0.5;
            BuildBox(mesh, new Point3D(-halfWidth + frameWidth * 0.5, 0, height * 0.5), frameWidth, depth, height);
            BuildBox(mesh, new Point3D(halfWidth - frameWidth * 0.5, 0, height * 0.5), frameWidth, depth, height);
            BuildBox(mesh, new Point3D(0, 0, height - frameWidth * 0.5), Math.Max(8, width - 2 * frameWidth), depth, frameWidth);

            if (casingWidth < 8) return;

            // Casings on both wall faces.
            foreach (double casingY in new[] { -depth * 0.5 - casingThickness * 0.5 + 2, depth * 0.5 + casingThickness * 0.5 - 2 })
            {
                // Each casing overlaps the frame face by 2. Side casings reach 15% of their width
                // beyond the opening edge and are 35% of their width taller than the opening. The
                // head casing, w + 0.3 * casingWidth wide, ends exactly at the outer edges of the
                // side casings.
                BuildBox(mesh, new Point3D(-halfWidth + casingWidth * 0.35, casingY, height * 0.5), casingWidth, casingThickness, height + casingWidth * 0.35);
                BuildBox(mesh, new Point3D(halfWidth - casingWidth * 0.35, casingY, height * 0.5), casingWidth, casingThickness, height + casingWidth * 0.35);
                BuildBox(mesh, new Point3D(0, casingY, height - casingWidth * 0.15), width + casingWidth * 0.3, casingThickness, casingWidth);
            }
        }

        /// <summary>
        /// Adds four members around a centre point, with the sides full height and the top and
        /// bottom between them. Frames with a side of 1 or less are skipped, and the member is
        /// capped at 45% of the smaller side, so opposite members never overlap.
        /// </summary>
        private static void BuildRectangularFrame(
            MeshGeometry3D mesh,
            double centerX,
            double centerY,
            double centerZ,
            double width,
            double depth,
            double height,
            double memberWidth)
        {
            if (width <= 1 || height <= 1) return;

            double member = Math.Min(memberWidth, Math.Min(width, height) * 0.45);
            double halfWidth = width * 0.5;
            double halfHeight = height * 0.5;

            BuildBox(mesh, new Point3D(centerX - halfWidth + member * 0.5, centerY, centerZ), member, depth, height);
            BuildBox(mesh, new Point3D(centerX + halfWidth - member * 0.5, centerY, centerZ), member, depth, height);
            BuildBox(mesh, new Point3D(centerX, centerY, centerZ - halfHeight + member * 0.5), Math.Max(2, width - 2 * member), depth, member);
            BuildBox(mesh, new Point3D(centerX, centerY, centerZ + halfHeight - member * 0.5), Math.Max(2, width - 2 * member), depth, member);
        }

        /// <summary>
        /// Adds a rosette, neck and lever on both faces of a leaf, mirrored in Y; leverDirection
        /// (+1 or -1) picks which way along X the lever points.
        /// </summary>
        private static void BuildDoorHandle(
            MeshGeometry3D mesh,
            double x,
            double z,
            double leafDepth,
            int leverDirection,
            bool withKeyCylinder)
        {
            foreach (int side in new[] { -1, 1 })
            {
                double rosetteY = side * (leafDepth * 0.5 + 4);
                double neckY = side * (leafDepth * 0.5 + 24);
                double leverY = side * (leafDepth * 0.5 + 42);
                // Rosettes sit 4 off the face. With a key cylinder they are 46 tall instead of 52,
                // and a 32-square plate is added 85 below the handle centre.
                BuildBox(mesh, new Point3D(x, rosetteY, z), 32, 8, withKeyCylinder ? 46 : 52);
                BuildBox(mesh, new Point3D(x, neckY, z), 16, 34, 16);
                // The 115-long lever is offset by 49.5, so it spans from 8 behind the handle
                // centre to 107 ahead, its back end flush with the 16-wide neck.
                BuildBox(mesh, new Point3D(x + leverDirection * 49.5, leverY, z), 115, 16, 18);
                if (withKeyCylinder)
                {
                    BuildBox(mesh, new Point3D(x, rosetteY, z - 85), 32, 10, 32);
                }
            }
        }

        /// <summary>
        /// Builds a diffuse colour plus, when specularPower is positive, a faint white highlight.
        /// Freezing the group also freezes its brushes, making the material immutable, shareable
        /// between models and usable across threads.
        /// </summary>
        private static Material CreateFrozenMaterial(Color color, double specularPower)
        {
            var baseBrush = new SolidColorBrush(color);
            baseBrush.Freeze();
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(baseBrush));
            if (specularPower > 0)
            {
                group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(65, 255, 255, 255)), specularPower));
            }
            group.Freeze();
            return group;
        }

        /// <summary>
        /// Same structure with a stronger highlight that is always present (alpha 150, power 85);
        /// translucency comes from the alpha of the colour passed in.
        /// </summary>
        private static Material CreateGlassMaterial(Color color)
        {
            var baseBrush = new SolidColorBrush(color);
            baseBrush.Freeze();
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(baseBrush));
            group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 85));
            group.Freeze();
            return group;
        }

        private static void AddMesh(Model3DGroup group, MeshGeometry3D mesh, Material material, bool isTwoSided = false)
        {
            // Empty meshes are skipped, so a builder can leave a mesh unused when its size checks
            // fail.
            if (mesh.Positions.Count == 0) return;

            // After this freeze the mesh cannot change, so all boxes must be added before this
            // call.
            mesh.Freeze();
            var model = new GeometryModel3D(mesh, material);
            if (isTwoSided)
            {
                // The same material on the back lets the inner faces of translucent boxes render.
                model.BackMaterial = material;
            }
            group.Children.Add(model);
        }

        /// <summary>
        /// Appends an axis-aligned box as six separate quads (24 positions, 36 indices), with no
        /// vertices shared between faces. Any size of 0.1 or less adds nothing, including negatives
        /// from subtractions like w - 2 * frame on narrow openings.
        /// </summary>
        private static void BuildBox(MeshGeometry3D mesh, Point3D center, double sizeX, double sizeY, double sizeZ)
        {
            if (sizeX <= 0.1 || sizeY <= 0.1 || sizeZ <= 0.1) return;

            double hx = sizeX * 0.5;
            double hy = sizeY * 0.5;
            double hz = sizeZ * 0.5;

            // Front means -Y and back means +Y. Each quad lists its corners counterclockwise as
            // seen from outside the box, the winding WPF treats as the front side.
            var topFrontLeft = new Point3D(center.X - hx, center.Y - hy, center.Z + hz);
            var topFrontRight = new Point3D(center.X + hx, center.Y - hy, center.Z + hz);
            var topBackRight = new Point3D(center.X + hx, center.Y + hy, center.Z + hz);
            var topBackLeft = new Point3D(center.X - hx, center.Y + hy, center.Z + hz);
            var bottomFrontLeft = new Point3D(center.X - hx, center.Y - hy, center.Z - hz);
            var bottomFrontRight = new Point3D(center.X + hx, center.Y - hy, center.Z - hz);
            var bottomBackRight = new Point3D(center.X + hx, center.Y + hy, center.Z - hz);
            var bottomBackLeft = new Point3D(center.X - hx, center.Y + hy, center.Z - hz);

            AddQuad(mesh, bottomFrontLeft, bottomFrontRight, topFrontRight, topFrontLeft);
            AddQuad(mesh, bottomBackRight, bottomBackLeft, topBackLeft, topBackRight);
            AddQuad(mesh, topFrontLeft, topFrontRight, topBackRight, topBackLeft);
            AddQuad(mesh, bottomBackLeft, bottomBackRight, bottomFrontRight, bottomFrontLeft);
            AddQuad(mesh, bottomFrontRight, bottomBackRight, topBackRight, topFrontRight);
            AddQuad(mesh, bottomBackLeft, bottomFrontLeft, topFrontLeft, topBackLeft);
        }

        /// <summary>
        /// Appends four positions and the two triangles (0,1,2) and (0,2,3), offset by the number
        /// of positions already present, so it adds to a mesh that already holds other geometry.
        /// </summary>
        internal static void AddQuad(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2, Point3D p3)
        {
            int start = mesh.Positions.Count;
            mesh.Positions.Add(p0);
            mesh.Positions.Add(p1);
            mesh.Positions.Add(p2);
            mesh.Positions.Add(p3);
            mesh.TriangleIndices.Add(start);
            mesh.TriangleIndices.Add(start + 1);
            mesh.TriangleIndices.Add(start + 2);
            mesh.TriangleIndices.Add(start);
            mesh.TriangleIndices.Add(start + 2);
            mesh.TriangleIndices.Add(start + 3);
        }

        /// <summary>
        /// One door leaf. CenterX is relative to the opening centre. A HingeSideSign of +1 puts
        /// hinges on the leaf's +X edge and -1 on its -X edge, and handles go on the opposite edge;
        /// only entrance leaves get hinge boxes.
        /// </summary>
        private readonly record struct DoorLeafSpec(double CenterX, double Width, bool IsPrimaryLeaf, int HingeSideSign);
    }
}
