using System;
using System.Drawing;
using Point=System.Drawing.Point;

namespace InputStitch
{
using SysRect=System.Drawing.Rectangle;
using GdiSize=System.Drawing.Size;
using GdiFont=System.Drawing.Font;
using GdiFontFamily=System.Drawing.FontFamily;
using GdiFontStyle=System.Drawing.FontStyle;
using GdiColor=System.Drawing.Color;

    internal static class TimerTextRenderer
    {
        /// <summary>
        /// A null Parts list renders the formatted legacy string. Otherwise a frame cache is
        /// created and disposed on every call.
        /// </summary>
        internal static Bitmap Render(TimerOptions options,TimeSpan elapsed)
        {
            if(options.Parts==null)return TimerRenderer.Render(options,TimerText.Format(elapsed,options));
            using(TimerPartsFrameCache cache=new TimerPartsFrameCache(options))return cache.Render(elapsed);
        }
    }
}
