/*
 * Renders every character the timer can show into one PNG atlas inside its own temporary
 * directory, then turns timer text into RTSS hypertext that draws regions of that atlas. The
 * constructor measures the glyphs, packs them row by row and writes the atlas. When the options
 * carry Parts, it hands both the atlas and the hypertext to TimerPartsGlyphAtlas instead.
 * Hypertext walks the text elements, moving a pen position forward by each measured width plus
 * letter spacing, and emits one layer per glyph. Dispose deletes the PNG and its directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace InputStitch {
    /// <summary>A PNG glyph atlas whose regions are referenced by RTSS markup.</summary>
    internal sealed class TimerGlyphAtlas:IDisposable {
        /// <summary>
        /// Source is the glyph's rectangle in the atlas, Advance its measured typographic width,
        /// and ImageIndex its bitmap in the constructor's source list.
        /// </summary>
        private sealed class Glyph {internal Rectangle Source;internal float Advance;internal int ImageIndex;}
        private readonly Dictionary<string,Glyph> glyphs=new Dictionary<string,Glyph>(StringComparer.Ordinal);
        private readonly string directory;
        private readonly TimerOptions options;
        private readonly TimerPartsGlyphAtlas compound;
        internal string FilePath{get;private set;}
        internal float LineHeight{get;private set;}

        internal TimerGlyphAtlas(TimerOptions source,string root) {
            this.options=source.Clone();
            this.options.Normalize();
            // The name combines the process id and a fresh GUID, so separate instances write to
            // separate directories; a null root uses the temp path.
            this.directory=Path.Combine(root??Path.GetTempPath(),"InputStitch.Timer."+Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            this.FilePath=Path.Combine(directory,"glyphs.png");
            // With Parts set, the compound atlas writes to the same FilePath and this class only
            // forwards to it.
            if(this.options.Parts!=null) {
                // On failure the directory is removed before the exception is rethrown.
                try {
                    this.compound=new TimerPartsGlyphAtlas(this.options,this.FilePath);
                    this.LineHeight=this.compound.LineHeight;
                } catch {Dispose();throw;}
                return;
            }
            var sources=new List<Bitmap>();
            try {
                // The glyph set is digits, separators, space and minus, plus the characters of the
                // zero-time text; any other character makes Hypertext throw.
                string possible="0123456789:. -"+TimerText.Format(TimeSpan.Zero,options);
                var elements=StringInfo.GetTextElementEnumerator(possible);
                // Glyphs are packed into a sheet 1024 pixels wide with 7 px of padding on each
                // side, so a 30x40 glyph takes a 44x54 cell and the next glyph starts at x+44.
                int width=1024,x=0,y=0,lineHeight=0;
                var style=(options.Bold?FontStyle.Bold:FontStyle.Regular)|
                    (options.Italic?FontStyle.Italic:FontStyle.Regular);
                using(var font=TimerRenderer.CreateFont(options.FontFamily,options.FontSize,style))
                using(var format=(StringFormat)StringFormat.GenericTypographic.Clone())
                using(var probe=new Bitmap(1,1))
                using(var graphics=Graphics.FromImage(probe)) {
                    format.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces|StringFormatFlags.NoClip;
                    // Line height at 96 DPI plus LineSpacing, never below 1.
                    LineHeight=Math.Max(1,font.GetHeight(96)+options.LineSpacing);
                    while(elements.MoveNext()) {
                        string text=elements.GetTextElement();
                        // Newlines are line breaks rather than glyphs, and repeated elements are
                        // packed once.
                        if(text=="\n"||glyphs.ContainsKey(text))continue;
                        var image=TimerRenderer.Render(options,text);sources.Add(image);
                        // Starts a new row when the padded glyph would pass the sheet width.
                        if(x+image.Width+14>width) {x=0;y+=lineHeight;lineHeight=0;}
                        if(y+image.Height+14>8192)throw new InvalidOperationException("Timer glyph atlas is too large.");
                        glyphs.Add(text,new Glyph{Source=new Rectangle(x+7,y+7,image.Width,image.Height),
                            Advance=graphics.MeasureString(text,font,int.MaxValue,format).Width,ImageIndex=sources.Count-1});
                        x+=image.Width+14;lineHeight=Math.Max(lineHeight,image.Height+14);
                    }
                }
                // Height is the smallest power of two from 512 upward that covers the used rows;
                // rows ending at 700 give 1024.
                int height=512;while(height<y+lineHeight)height*=2;
                using(var atlas=new Bitmap(width,height,PixelFormat.Format32bppPArgb))
                using(var graphics=Graphics.FromImage(atlas))
                using(var attributes=new ImageAttributes()) {
                    graphics.Clear(Color.Transparent);
                    var matrix=new ColorMatrix();
                    // Opacity is baked into the atlas alpha by scaling it by Opacity/100.
                    matrix.Matrix33=options.Opacity/100F;
                    attributes.SetColorMatrix(matrix);
                    foreach(var glyph in glyphs) {
                        var image=sources[glyph.Value.ImageIndex];
                        graphics.DrawImage(image,glyph.Value.Source,0,0,image.Width,image.Height,GraphicsUnit.Pixel,attributes);
                    }
                    atlas.Save(FilePath,ImageFormat.Png);
                }
            } catch {
                Dispose();
                throw;
            } finally {
                // Source bitmaps are disposed whether or not the atlas was saved.
                foreach(var image in sources)image.Dispose();
            }
        }

        internal string Hypertext(string text) {
            return Hypertext(text,1);
        }

        internal string Hypertext(string text,int zoom) {
            var result=new StringBuilder();
            result.Append("<LI=\"").Append(FilePath).Append("\"><C=FFFFFF><A=0><S=100>");
            // The pen starts at the options' X and Y; a newline returns it to X and moves it down
            // by LineHeight.
            float x=options.X,y=options.Y;var layer=0;
            var elements=StringInfo.GetTextElementEnumerator(text??"");
            while(elements.MoveNext()) {
                string value=elements.GetTextElement();
                if(value=="\n") {x=options.X;y+=LineHeight;continue;}
                Glyph glyph;
                // A character missing from the packed set is an error, not skipped.
                if(!glyphs.TryGetValue(value,out glyph))throw new InvalidDataException("A timer glyph is absent from the atlas.");
                var s=glyph.Source;
                int targetX=(int)Math.Round(x),targetY=(int)Math.Round(y);
                // Each glyph is aligned to a zoom-pixel grid: targetX 13 with zoom 4 gives origin
                // 3 and crop 1, and a 10-px glyph widens to 12, emitted as 3 units sourced from
                // s.X-1.
                int originX=(int)Math.Floor(targetX/(double)zoom),originY=(int)Math.Floor(targetY/(double)zoom);
                int cropX=targetX-originX*zoom,cropY=targetY-originY*zoom;
                int width=(s.Width+cropX+zoom-1)/zoom*zoom;
                int height=(s.Height+cropY+zoom-1)/zoom*zoom;
                result.Append("<P=").Append(originX.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(originY.ToString(CultureInfo.InvariantCulture)).Append('>');
                // Each glyph gets its own layer number, counting from 0.
                result.Append("<L").Append(layer++).Append('>');
                result.Append("<I=").Append(width/zoom).Append(',').Append(height/zoom).Append(',')
                    .Append(s.X-cropX).Append(',').Append(s.Y-cropY).Append(',')
                    .Append(width).Append(',').Append(height).Append('>');
                x+=glyph.Advance+options.LetterSpacing;
            }
            result.Append("<S><A><C>");return result.ToString();
        }

        internal string Hypertext(TimeSpan elapsed,int zoom) {
            // Compound atlases draw from the TimeSpan directly; otherwise the time is formatted
            // and drawn as text.
            if(compound!=null)return compound.Hypertext(elapsed,zoom);
            return Hypertext(TimerText.Format(elapsed,options),zoom);
        }

        /// <summary>
        /// Only moves the starting pen position for later Hypertext calls; the atlas itself is not
        /// rebuilt.
        /// </summary>
        internal void SetPosition(int x,int y) {options.X=x;options.Y=y;}

        /// <summary>
        /// Deletes the PNG and then the directory, but only if it is empty; IO and access errors
        /// are swallowed, so disposal does not throw.
        /// </summary>
        public void Dispose() {
            try {
                if(FilePath!=null&&File.Exists(FilePath))File.Delete(FilePath);
                if(Directory.Exists(directory))Directory.Delete(directory,false);
            } catch(IOException) {
            } catch(UnauthorizedAccessException) {
            }
        }
    }
}
