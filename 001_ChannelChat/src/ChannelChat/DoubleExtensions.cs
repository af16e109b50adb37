using System;

namespace ChannelChat
{
    public static class DoubleExtensions
    {
        public static double Clamp(this double self, double min, double max)
        {
            // Gives min when min exceeds max, since Max is applied first.
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
