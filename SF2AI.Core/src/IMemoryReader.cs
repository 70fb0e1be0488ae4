/*
 * Reads 8-bit and 16-bit values at a given memory address.
 */
namespace SF2AI.Core
{
    public interface IMemoryReader
    {
        byte Read8(uint address);
        ushort Read16(uint address);
    }
}
