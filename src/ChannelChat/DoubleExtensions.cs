using System;

namespace ChannelChat
{
    public static class DoubleExtensions
    {
        public static double Clamp(this double self, double min, double max)
        {
            // Gives max when min exceeds max, since Min is applied last.
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
