/*
 * Four roof shapes; an unset value defaults to GableRoof, the zero member.
 */
namespace DaltaZo.Models;

public enum RoofStructureType
{
    GableRoof,
    HipRoof,
    PitchedSingleRoof,
    FlatRoof
}
