/*
 * Holds one editable reinforcement bar entry whose defaults describe an 8 mm bar. It can recompute
 * its cross-section area from the diameter and copy itself.
 */
using System;
using DaltaZo.Services;

namespace DaltaZo.Models
{
    public class RebarCatalogItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsEnabled { get; set; } = true;
        public string Name { get; set; } = EmbeddedCatalogStrings.RebarCatalogItem_DefaultName;
        public RebarMaterialKind MaterialKind { get; set; }
        public string StandardCode { get; set; } = EmbeddedCatalogStrings.RebarCatalogItem_DefaultStandardCode;
        public double DiameterMm { get; set; } = 8.0;
        /// <summary>
        /// π·8²/4 ≈ 50.27 mm², which is close to this default for the 8 mm default diameter.
        /// </summary>
        public double CrossSectionAreaMm2 { get; set; } = 50.3;
        public double DesignTensileStrengthMPa { get; set; } = 435.0;
        public double ShearStirrupStrengthMPa { get; set; } = 300.0;
        public double ElasticModulusMPa { get; set; } = 200000.0;
        public double BondEfficiencyFactor { get; set; } = 1.0;
        public bool AllowInBeamsAndSeismicBelt { get; set; } = true;
        public double WeightKgPerMeter { get; set; } = 0.395;
        public string Description { get; set; } = EmbeddedCatalogStrings.RebarCatalogItem_DefaultDescription;

        public void RecalculateAreaFromDiameter()
        {
            if (DiameterMm > 0)
            {
                // The area is π·d²/4 rounded to two decimals, so 12 mm gives 113.1. A zero or
                // negative diameter leaves the area unchanged, and the weight per meter is never
                // updated here.
                CrossSectionAreaMm2 = Math.Round((Math.PI * DiameterMm * DiameterMm) / 4.0, 2);
            }
        }

        public RebarCatalogItem Clone()
        {
            // The copy is shallow and keeps the same Id.
            return (RebarCatalogItem)this.MemberwiseClone();
        }
    }
}
