/*
 * Eight spell kinds, numbered 0 (SpectralAxe) through 7 (Overdrive) by declaration order.
 */
namespace RunescapeMagicValheim
{
    public enum SpellType
    {
        SpectralAxe,
        Splinter,
        OreBlast,
        AreaHarvest,
        InstantGrow,
        InventoryRepair,
        PieceRepair,
        Overdrive
    }
}
