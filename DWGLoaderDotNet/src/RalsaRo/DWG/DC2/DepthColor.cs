/*
 * Pairs a depth with a packed 32-bit color, optionally clearing the two lowest bits of each color
 * byte that isn't 255.
 */
namespace RalsaRo.DWG.DC2
{
    public struct DepthColor
    {
        public uint Depth;
        public uint Color;

        public DepthColor(uint depth, uint color, bool truncated = false)
        {
            Depth = depth;
            Color = color;
            if (truncated)
            {
                uint mask = 3;
                for (int i = 0; i <= 24; i += 8)
                {
                    // For example, 0xFF7B7B7B becomes 0xFF787878.
                    if (((Color >> i) & 255) != 255)
                    {
                        Color = Color - (Color & mask);
                    }
                    mask = mask << 8;
                }
            }
        }
    }
}
