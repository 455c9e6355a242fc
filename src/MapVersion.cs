/*
 * Names four map versions, each tied to a fixed numeric value.
 */
namespace GarleTra.HEKPlus.HaloMapIO
{
    public enum MapVersion
    {
        HaloPC = 0x7,
        HaloCE = 0x261,
        HaloXbox = 0x5,
        Halo2Xbox = 0x8
    }
}
