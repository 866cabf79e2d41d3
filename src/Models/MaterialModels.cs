/*
 * Defines three editable catalog records: concrete density grades, concrete strength classes and
 * mortars or glues for masonry joints. Each record has default values and a Clone method that
 * returns a shallow copy of every property, including Id, so a copy keeps the same identifier as
 * its source.
 */
using System;

namespace DaltaZo.Models
{
    public class ConcreteDensityGradeItem
    {
        /// <summary>
        /// Each new instance gets a fresh Guid from this initializer. MemberwiseClone does not run
        /// initializers, so a clone keeps the source's Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string DensityMark { get; set; } = "D600";
        public double DensityKgPerM3 { get; set; } = 600.0;
        public string DefaultStrengthClass { get; set; } = "В1.5";
        public double BaseElasticModulusMPa { get; set; } = 2100.0;
        public double ThermalConductivityDry { get; set; } = 0.145;
        public double PoissonRatio { get; set; } = 0.2;
        public string Description { get; set; } = "Авторизованный строительный блок марки D600";

        /// <summary>
        /// Every property is a value type or an immutable string, so editing the copy never changes
        /// the original, although both share the same Id.
        /// </summary>
        public ConcreteDensityGradeItem Clone() => (ConcreteDensityGradeItem)this.MemberwiseClone();
    }

    public class ConcreteStrengthClassItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string StrengthClass { get; set; } = "В1.5";
        public double CompressiveStrengthMPa { get; set; } = 1.79;
        public double TensileStrengthMPa { get; set; } = 0.24;
        public double FlexuralTensileStrengthMPa { get; set; } = 0.46;
        public double ReferenceElasticModulusMPa { get; set; } = 2100.0;
        public string Description { get; set; } = "Класс прочности автоклавного газобетона";

        public ConcreteStrengthClassItem Clone() => (ConcreteStrengthClassItem)this.MemberwiseClone();
    }

    public class MortarCatalogItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsEnabled { get; set; } = true;
        public string Name { get; set; } = "Клей минеральный Cerezit CT 225";
        public MortarJointType JointType { get; set; } = MortarJointType.ThinBedMineralGlue;
        public string GradeCode { get; set; } = "CT 225";
        public double JointThicknessMm { get; set; } = 2.5;
        public double CompressiveStrengthMPa { get; set; } = 10.0;
        public double NormalBondStrengthMPa { get; set; } = 0.18;
        public double ShearBondStrengthMPa { get; set; } = 0.24;
        public double FrictionCoefficient { get; set; } = 0.70;
        public double StiffnessFactor { get; set; } = 1.0;
        public int MaxAllowedSeismicIntensity { get; set; } = 8;
        public double ConsumptionPerM2Kg { get; set; } = 3.5;
        /// <summary>
        /// This property has no initializer, so it is 0 unless it is set.
        /// </summary>
        public double FoamMetersPerCan { get; set; }
        public string Description { get; set; } = "Минеральный клей для наборной кладки с высоким сцеплением";

        public MortarCatalogItem Clone() => (MortarCatalogItem)this.MemberwiseClone();
    }
}
