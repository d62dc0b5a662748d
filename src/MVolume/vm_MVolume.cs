/*
 * Holds settable inputs with defaults: 1000 wide, 2100 high, level 0, left side, built as a block.
 */
namespace Acad_Tool
{
    public class vm_MVolume
    {
        public int Width { get; set; } = 1000;
        public int Height { get; set; } = 2100;
        public double Level { get; set; } = 0;
        public bool IsLeft { get; set; } = true;
        public bool AsBlock { get; set; } = true;
    }
}
