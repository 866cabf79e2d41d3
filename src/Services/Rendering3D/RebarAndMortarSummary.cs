/*
 * Holds the quantities for a masonry job: bed and belt rebar, stirrups, steel-angle lintels, belt
 * concrete, joint mortar, foam and groove cutting, plus a list of 3D rebar segments in global
 * millimetre coordinates. Each segment works out its own length in metres from its endpoints. The
 * summary's totals are plain settable values that are never derived from Segments3D here, so
 * whoever fills the summary must keep them consistent.
 */
using System.Collections.Generic;

namespace DaltaZo.Services.Rendering3D
{
    /// <summary>
    /// Représente un segment unitaire de rebar dans l'espace 3D global (en millimètres)
    /// </summary>
    public class RebarSegment3D
    {
        public System.Windows.Media.Media3D.Point3D Start { get; set; }
        public System.Windows.Media.Media3D.Point3D End { get; set; }
        /// <summary>
        /// Defaults to 8 mm when the caller sets no diameter.
        /// </summary>
        public double DiameterMm { get; set; } = 8.0;
        public Models.RebarMaterialKind MaterialKind { get; set; }
        public bool IsBeltRebar { get; set; }
        public bool IsStirrup { get; set; }

        /// <summary>
        /// Contient des détails de la zone (ex: "Zone CIRC Bordure Basse Relevé 3")
        /// </summary>
        public string ZoneDescription { get; set; } = string.Empty;

        public bool IsSteelAngleLintel { get; set; }

        /// <summary>
        /// Takes the straight-line distance between Start and End and divides it by 1000 to turn
        /// millimetres into metres; for example, (0,0,0) to (3000,4000,0) is 5000 mm, so 5.0. It is
        /// zero when both points match.
        /// </summary>
        public double LengthMeters
        {
            get
            {
                double dx = End.X - Start.X;
                double dy = End.Y - Start.Y;
                double dz = End.Z - Start.Z;
                return System.Math.Sqrt(dx * dx + dy * dy + dz * dz) / 1000.0;
            }
        }
    }

    /// <summary>
    /// Classe contenant l'ensemble des métrés de ferraillage, joints et mortier enrichie de segments 3D exacts.
    /// </summary>
    public class RebarAndMortarSummary
    {
        /// <summary>
        /// Get-only, so callers add segments to this one list and cannot replace it.
        /// </summary>
        public List<RebarSegment3D> Segments3D { get; } = new List<RebarSegment3D>();

        public double BedRebarTotalMeters { get; set; } = 0.0;
        public double BedRebarTotalWeightKg { get; set; } = 0.0;
        
        public double BeltMainRebarTotalMeters { get; set; } = 0.0;
        public double BeltMainRebarWeightKg { get; set; } = 0.0;
        
        public int BeltStirrupCount { get; set; } = 0;
        public double BeltStirrupTotalMeters { get; set; } = 0.0;
        public double BeltStirrupWeightKg { get; set; } = 0.0;
        
        public int SteelAngleLintelsCount { get; set; } = 0;
        public double SteelAngleTotalMeters { get; set; } = 0.0;
        public double SteelAngleTotalWeightKg { get; set; } = 0.0;
        /// <summary>
        /// The default profile label comes from localization each time a summary is constructed.
        /// </summary>
        public string SteelAngleProfileName { get; set; } = Models.Localization.Scope.GetLocalizedString("string_cornière_40x40x4mm");

        public double SeismicBeltConcreteVolumeM3 { get; set; } = 0.0;
        
        public double TotalJointAreaM2 { get; set; } = 0.0;
        public double MortarTotalKg { get; set; } = 0.0;
        public int MortarBags25Kg { get; set; } = 0;
        
        public int PolyurethaneFoamCans { get; set; } = 0;
        public double GrooveCuttingTotalMeters { get; set; } = 0.0;
    }
}
