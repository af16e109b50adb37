/*
 * Lets the user zoom its Content with a pinch. Content is scaled from its top left corner, and its
 * TranslationX/Y are moved so the pinch point stays in place. The translation is held inside the
 * container's bounds. currentScale and the offsets carry over from one gesture to the next.
 */
using System;
using Xamarin.Forms;

namespace ChannelChat
{
    /// <summary>
    /// 双指缩放容器：围绕捏合点缩放内容，平移后的内容不出边界
    /// </summary>
    public class PinchToZoomContainer : ContentView
    {
        private double currentScale = 1;
        private double startScale = 1;
        private double xOffset = 0;
        private double yOffset = 0;

        public PinchToZoomContainer()
        {
            var pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGesture);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                //从内容的左上角开始计算缩放
                startScale = Content.Scale;
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }
            else if (e.Status == GestureStatus.Running)
            {
                // The pinch change is weighted by the scale at gesture start and never goes below
                // 1. Example: startScale 2 and e.Scale 1.1 add 0.2.
                currentScale = Math.Max(1, currentScale + (e.Scale - 1) * startScale);

                //捏合点在内容上的相对位置
                double originX = (e.ScaleOrigin.X - (Content.X + xOffset) / Width) * Width / (Content.Width * startScale);
                double originY = (e.ScaleOrigin.Y - (Content.Y + yOffset) / Height) * Height / (Content.Height * startScale);

                //让捏合点保持不动，再限制在边界内
                double targetX = xOffset - originX * Content.Width * (currentScale - startScale);
                double targetY = yOffset - originY * Content.Height * (currentScale - startScale);
                // Content that is 300 wide at scale 2 may shift between -300 and 0, so its edges
                // never come inside the container's.
                Content.TranslationX = targetX.Clamp(-Content.Width * (currentScale - 1), 0);
                Content.TranslationY = targetY.Clamp(-Content.Height * (currentScale - 1), 0);
                Content.Scale = currentScale;
            }
            else if (e.Status == GestureStatus.Completed)
            {
                // Offsets are stored only when the gesture completes; the next pinch builds on
                // them.
                xOffset = Content.TranslationX;
                yOffset = Content.TranslationY;
            }
        }
    }
}
