/*
 * Immutable value pairing a catalog item with its strand count and selected factory length.
 */
using DaltaZo.Models;

namespace DaltaZo.Services;

public readonly record struct LintelCatalogSelection(
    BlockCatalogItem Item,
    int StrandCount,
    double SelectedFactoryLength);
