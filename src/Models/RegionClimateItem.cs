/*
 * Holds one region's climate and seismic defaults, namely snow and wind zones with their loads,
 * seismic intensity, soil category and notes, and can copy itself.
 */
using System;
using DaltaZo.Services;

namespace DaltaZo.Models
{
    public class RegionClimateItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string RegionName { get; set; } = EmbeddedCatalogStrings.RegionClimateItem_DefaultRegionName;
        public string SnowZoneCode { get; set; } = EmbeddedCatalogStrings.SnowZone_DefaultCode;
        public double SnowLoadSgKPa { get; set; } = 1.0;
        public string WindZoneCode { get; set; } = EmbeddedCatalogStrings.WindZone_DefaultCode;
        public double WindLoadW0KPa { get; set; } = 0.38;
        public int SeismicIntensityBalls { get; set; } = 8;
        public int DefaultSoilCategory { get; set; } = 2;
        public string Notes { get; set; } = EmbeddedCatalogStrings.RegionClimateItem_DefaultNotes;

        public RegionClimateItem Clone()
        {
            // The shallow copy keeps the source's Id, so the original and the copy carry the same
            // Id.
            return (RegionClimateItem)this.MemberwiseClone();
        }
    }
}
