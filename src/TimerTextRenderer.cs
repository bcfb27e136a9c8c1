/*
 * Draws a timer frame. The template path formats one string for TimerRenderer, while the parts
 * path uses a TimerPartsFrameCache built and disposed within the call.
 */
using System;
using System.Drawing;

namespace InputStitch
{
    internal static class TimerTextRenderer
    {
        internal static Bitmap Render(TimerOptions options,TimeSpan elapsed)
        {
            if(options.Parts==null)return TimerRenderer.Render(options,TimerText.Format(elapsed,options));
            using(TimerPartsFrameCache cache=new TimerPartsFrameCache(options))return cache.Render(elapsed);
        }
    }
}
