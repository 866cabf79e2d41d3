// Lc and LocalizationManager call the same accessors as the hidden string table d.uc: one table under three names.
global using Lc = d.uc;
global using LocalizationManager = d.uc;
// BlockShape is the block shape enum BlockShapeType under a second name.
global using BlockShape = DaltaZo.Models.BlockShapeType;
