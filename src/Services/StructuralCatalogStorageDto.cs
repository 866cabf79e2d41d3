/*
 * Bundles six structural catalog lists, covering concrete grades and classes, mortars, rebars,
 * regions and plane slab overrides, into one mutable object.
 */
using System.Collections.Generic;
using System.Text.Json;
using DaltaZo.Models;

namespace DaltaZo.Services;

public class StructuralCatalogStorageDto {
    /// <summary>
    /// Each list starts empty, so a new instance has no null collections unless a setter assigns
    /// null.
    /// </summary>
    public List<ConcreteDensityGradeItem> ConcreteDensityGrades { get; set; } = new();
    public List<ConcreteStrengthClassItem> ConcreteStrengthClasses { get; set; } = new();
    public List<MortarCatalogItem> Mortars { get; set; } = new();
    public List<RebarCatalogItem> Rebars { get; set; } = new();
    public List<RegionClimateItem> Regions { get; set; } = new();
    public List<PlaneSlabOverrideItem> PlaneSlabOverrides { get; set; } = new();
}
