/*
 * Renders timer glyphs into a PNG atlas and writes RTSS hypertext that crops and places those
 * glyphs, into an owned slot of RTSS shared memory. TimerPartsGlyphAtlas packs every character the
 * visible parts can show into one image when it is built; Hypertext then turns an elapsed time
 * into per-glyph placement tags scaled to the display zoom. TimerRtss opens the shared memory
 * lazily, validates its header, and builds its atlas once. It then claims a slot stamped with a
 * per-instance owner string and writes text under the memory lock. On Hide or Dispose it clears
 * the slot. Status holds a short code for the last failure, or "" after success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.IO;
using System.Threading;

namespace InputStitch
{
 /// <summary>A deterministic, clipped cache of prevalidated RTSS rendering cells.</summary>
 internal sealed class TimerPartsGlyphAtlas
 {
  private readonly TimerOptions options;
  private readonly TimerPartMetrics[] metrics;
  /// <summary>
  /// Maps each part to the earliest part with the same rendering, so parts sharing a style share
  /// glyph keys and atlas cells.
  /// </summary>
  private readonly int[] styleIndices;
  private readonly string filePath;
  /// <summary>
  /// padding and baseline are maxima over the visible parts; each part is shifted by the difference
  /// from its own value, so all parts sit on one baseline.
  /// </summary>
  private readonly int padding;
  private readonly float baseline;
  private readonly float lineAdvance;
  /// <summary>Maximum part line height, before pixel rounding.</summary>
  internal readonly float LineHeight;
  /// <summary>
  /// Keyed by "styleIndex:textElement", for example "0:5".
  /// </summary>
  private readonly Dictionary<string,Glyph> glyphs=new Dictionary<string,Glyph>(StringComparer.Ordinal);

  private static string Key(int index,string text)
  {
   return index.ToString(CultureInfo.InvariantCulture)+":"+text;
  }

  internal TimerPartsGlyphAtlas(TimerOptions source,string path)
  {
   options=source;
   filePath=path;
   metrics=new TimerPartMetrics[options.Parts.Count];
   styleIndices=new int[options.Parts.Count];
   List<Bitmap> bitmaps=new List<Bitmap>();
   List<Glyph> placed=new List<Glyph>();
   List<float> opacities=new List<float>();
   try
   {
    // Shelf packing: x and y are the cursor, and row is the tallest cell in the current row. Each
    // cell reserves a 7-pixel margin on every side.
    int x=0,y=0,row=0;
    for(int part=0;part<options.Parts.Count;part++)
    {
     TimerPart item=options.Parts[part];
     if(!item.Visible)continue;
     TimerPartMetrics measured=metrics[part]=new TimerPartMetrics(item);
     padding=Math.Max(padding,measured.Padding);
     baseline=Math.Max(baseline,measured.Baseline);
     styleIndices[part]=part;
     // Invisible parts leave null metrics, so only visible earlier parts can be matched.
     for(int earlier=0;earlier<part;earlier++)
     {
      if(metrics[earlier]!=null&&metrics[earlier].Style.SameRendering(measured.Style)){styleIndices[part]=styleIndices[earlier];break;}
     }
     FontStyle style=(measured.Style.Bold?FontStyle.Bold:0)|(measured.Style.Italic?FontStyle.Italic:0);
     using(Font font=TimerRenderer.CreateFont(measured.Style.FontFamily,measured.Style.FontSize,style))
     using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone())
     using(Bitmap measureBitmap=new Bitmap(1,1))
     using(Graphics measurer=Graphics.FromImage(measureBitmap))
     {
      format.FormatFlags|=StringFormatFlags.MeasureTrailingSpaces|StringFormatFlags.NoClip;
      // Text parts need only their own characters; other parts get the ten digits.
      TextElementEnumerator values=StringInfo.GetTextElementEnumerator(item.Kind==TimerPartKind.Text?item.Text:"0123456789");
      while(values.MoveNext())
      {
       string value=values.GetTextElement();
       string key=Key(styleIndices[part],value);
       // A newline is a line break, not a glyph. Keys already present are rendered once only.
       if(value=="\n"||glyphs.ContainsKey(key))continue;
       Bitmap bitmap=TimerRenderer.Render(measured.Style,value);
       bitmaps.Add(bitmap);
       // Wraps to a new row when the cell won't fit in 1024 pixels. For example, x 1000 plus width
       // 20 plus margins 14 is 1034, which starts a new row.
       if(x+bitmap.Width+7*2>1024)
       {
        x=0;
        y+=row;
        row=0;
       }
       // Caps the atlas height at 8192, throwing instead of producing an oversized image.
       if(y+bitmap.Height+7*2>8192)throw new InvalidOperationException("Timer part atlas exceeds its bound.");
       Glyph glyph=new Glyph{
        Source=new Rectangle(x+7,y+7,bitmap.Width,bitmap.Height),
        Advance=measurer.MeasureString(value,font,int.MaxValue,format).Width
       };
       glyphs.Add(key,glyph);
       placed.Add(glyph);
       // Both opacities are percentages: 100 and 50 give 0.5.
       opacities.Add(options.Opacity*item.Style.Opacity/10000f);
       x+=bitmap.Width+7*2;
       row=Math.Max(row,bitmap.Height+7*2);
      }
     }
    }
    foreach(TimerPartMetrics measured in metrics)
    {
     // Tallest extent below the common baseline. For example, a max baseline of 20 with a part of
     // baseline 15 and height 25 gives 30.
     if(measured!=null)LineHeight=Math.Max(LineHeight,baseline-measured.Baseline+measured.Height);
    }
    lineAdvance=Math.Max(1,LineHeight+options.LineSpacing);
    // Height doubles from 512 until it holds all rows; for example, a content height of 700 gives
    // 1024.
    int height=512;
    while(height<y+row)height*=2;
    using(Bitmap bitmap=new Bitmap(1024,height,PixelFormat.Format32bppPArgb))
    using(Graphics graphics=Graphics.FromImage(bitmap))
    {
     graphics.Clear(Color.Transparent);
     for(int index=0;index<bitmaps.Count;index++)
     {
      using(ImageAttributes attributes=new ImageAttributes())
      {
       ColorMatrix matrix=new ColorMatrix();
       // Matrix33 scales alpha, baking each glyph's opacity into the PNG.
       matrix.Matrix33=opacities[index];
       attributes.SetColorMatrix(matrix);
       Bitmap glyph=bitmaps[index];
       graphics.DrawImage(glyph,placed[index].Source,0,0,glyph.Width,glyph.Height,GraphicsUnit.Pixel,attributes);
      }
     }
     bitmap.Save(filePath,ImageFormat.Png);
    }
   }
   finally
   {
    // Releases every rendered glyph bitmap even when packing or saving throws.
    foreach(Bitmap bitmap in bitmaps)bitmap.Dispose();
   }
  }

  private sealed class Glyph
  {
   internal Rectangle Source;
   internal float Advance;
  }

  internal string Hypertext(TimeSpan elapsed,int zoom)
  {
   StringBuilder text=new StringBuilder();
   // The opening tag references the saved atlas file; the tags at the end close the ones opened
   // here.
   text.Append("<LI=\"").Append(filePath).Append("\"><C=FFFFFF><A=0><S=100>");
   float x=0;
   int line=0,layer=0;
   // At most 8 lines are emitted, however many parts follow.
   for(int part=0;part<options.Parts.Count&&line<8;part++)
   {
    TimerPart item=options.Parts[part];
    TimerPartMetrics measured=metrics[part];
    if(measured==null)continue;
    // Each part continues on the same line from where the previous one ended.
    float originX=x;
    float cursorX=0;
    TextElementEnumerator values=StringInfo.GetTextElementEnumerator(TimerText.FormatPart(elapsed,item,options.Parts));
    while(values.MoveNext())
    {
     string value=values.GetTextElement();
     // A newline resets both cursors to column 0 and moves down a line.
     if(value=="\n"){x=cursorX=0;originX=0;if(++line==8)break;continue;}
     // Glyphs past 4096 pixels across or 2048 down are skipped without advancing.
     if(x>=4096||line*lineAdvance>=2048)continue;
     Glyph glyph;
     // A character outside the atlas is an error rather than being dropped.
     if(!glyphs.TryGetValue(Key(styleIndices[part],value),out glyph))throw new InvalidDataException("A timer part glyph is absent from the atlas.");
     Rectangle source=glyph.Source;
     int destinationX=options.X+(int)Math.Round(originX+padding-measured.Padding)+(int)Math.Round(cursorX);
     int destinationY=options.Y+(int)Math.Round(line*lineAdvance+baseline-measured.Baseline);
     // Positions are given in zoomed units. For example, x 25 at zoom 2 gives anchor 12 and offset
     // 1; width 10 then rounds up to 12 pixels, emitted as 6 units, and the source is read from 1
     // pixel to the left.
     int anchorX=(int)Math.Floor(destinationX/(double)zoom),anchorY=(int)Math.Floor(destinationY/(double)zoom);
     int offsetX=destinationX-anchorX*zoom,offsetY=destinationY-anchorY*zoom;
     int outputWidth=(source.Width+offsetX+zoom-1)/zoom*zoom,outputHeight=(source.Height+offsetY+zoom-1)/zoom*zoom;
     text.Append("<P=").Append(anchorX.ToString(CultureInfo.InvariantCulture)).Append(',').Append(anchorY.ToString(CultureInfo.InvariantCulture)).Append("><L")
      .Append(layer++).Append("><I=").Append(outputWidth/zoom).Append(',').Append(outputHeight/zoom).Append(',')
      .Append(source.X-offsetX).Append(',').Append(source.Y-offsetY).Append(',').Append(outputWidth).Append(',').Append(outputHeight).Append('>');
     // Per-part letter spacing is added after each glyph's measured advance.
     cursorX+=glyph.Advance+item.Style.LetterSpacing;
     x=originX+cursorX;
    }
   }
   return text.Append("<S><A><C>").ToString();
  }
 }

 internal sealed class TimerRtss:IDisposable
 {
  private readonly TimerOptions options;
  private readonly Func<ITimerRtssMemory> opener;
  /// <summary>
  /// Has the form "InputStitch.Timer.&lt;pid&gt;.&lt;guid&gt;", which IsStaleOwner parses to test
  /// whether the owning process is still alive.
  /// </summary>
  private readonly string owner="InputStitch.Timer."+Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)+"."+Guid.NewGuid().ToString("N");
  private readonly string atlasRoot;
  private ITimerRtssMemory memory;
  private TimerGlyphAtlas atlas;
  /// <summary>
  /// -1 means no slot is claimed. Slot 0 is never claimed.
  /// </summary>
  private int slot=-1;
  private bool disposed;
  internal string Status{get;private set;}
  internal string AtlasPath{get{return atlas==null?null:atlas.FilePath;}}

  internal TimerRtss(TimerOptions value):this(value,new Func<ITimerRtssMemory>(TimerRtssMemory.Open),null){}

  internal TimerRtss(TimerOptions value,Func<ITimerRtssMemory> factory,string root)
  {
   // Works on a normalized clone, so later edits by the caller don't reach this instance except
   // through UpdatePlacement.
   options=value.Clone();options.Normalize();opener=factory;atlasRoot=root;Status="";
  }

  internal void UpdatePlacement(TimerOptions value)
  {
   options.X=value.X;
   options.Y=value.Y;
   options.MonitorDevice=value.MonitorDevice;
   options.Enabled=value.Enabled;
   options.Visible=value.Visible;
   // Moves the existing atlas instead of rebuilding it.
   if(atlas!=null)atlas.SetPosition(options.X,options.Y);
  }

  private bool Layout(out int offset,out int size,out int count,out int version)
  {
   offset=size=count=version=0;
   // Rejects memory that is too small or lacks the expected signature, then requires major version
   // 2 at or above the minimum minor version.
   if(memory==null||memory.Length<40||memory.ReadInt32(0)!=0x52545353){Status="RtssUnavailable";return false;}
   version=memory.ReadInt32(4);
   if(version<0x00020015||(version>>16)!=2){Status="RtssUnsupported";return false;}
   size=memory.ReadInt32(20);offset=memory.ReadInt32(24);count=memory.ReadInt32(28);
   // long arithmetic keeps offset+count*size from overflowing int; the whole entry table must fit
   // in the mapping.
   if(size<4608||size>1048576||offset<40||count<2||count>1024||offset+(long)count*size>memory.Length)
   {Status="RtssInvalidMemory";return false;}
   return true;
  }

  private int ReadZoom()
  {
   // Any header field out of range falls back to zoom 1, and so does a zoom outside 1–8.
   if(memory.Length<72)return 1;
   int entrySize=memory.ReadInt32(8),screenOffset=memory.ReadInt32(12),screenSize=memory.ReadInt32(16),screenIndex=memory.ReadInt32(64);
   if(entrySize<328||entrySize>1048576||screenOffset<40||screenSize<1||screenSize>4096||screenIndex<0||screenIndex>=screenSize||screenOffset+(long)screenSize*entrySize>memory.Length)return 1;
   int zoom=memory.ReadInt32(screenOffset+screenIndex*entrySize+324);
   return zoom<1||zoom>8?1:zoom;
  }

  private string ReadOwner(int entry)
  {
   // The owner is a 256-byte ASCII field at entry+256, read up to its first zero byte.
   byte[] data=memory.Read(entry+256,256);
   int end=Array.IndexOf(data,(byte)0);
   return Encoding.ASCII.GetString(data,0,end<0?data.Length:end);
  }

  /// <summary>A stale owner is safe to reuse only after its process has definitely stopped.</summary>
  private bool IsStaleOwner(string value)
  {
   const string prefix="InputStitch.Timer.";
   // Only owners written in this format can be judged stale.
   if(!value.StartsWith(prefix,StringComparison.Ordinal))return false;
   int separator=value.IndexOf('.',prefix.Length),processId;
   if(separator<0||!int.TryParse(value.Substring(prefix.Length,separator-prefix.Length),out processId)||processId<=0)return false;
   // GetProcessById throws ArgumentException when no such process exists, which counts as stale.
   // InvalidOperationException counts as not stale, so the slot is left alone.
   try{using(Process process=Process.GetProcessById(processId))return process.HasExited;}
   catch(ArgumentException){return true;}
   catch(InvalidOperationException){return false;}
  }

  internal bool Present(string text)
  {
   return PresentCore(text,TimeSpan.Zero,false);
  }

  internal bool Present(TimeSpan elapsed)
  {
   // Without parts, the formatted string is shown instead.
   return options.Parts==null?Present(TimerText.Format(elapsed,options)):PresentCore(null,elapsed,true);
  }

  private bool PresentCore(string text,TimeSpan elapsed,bool parts)
  {
   if(disposed)return false;
   try
   {
    if(memory==null)memory=opener();
    if(memory==null){Status="RtssNotRunning";return false;}
    int offset,size,count,version;
    // Invalid memory is closed and the slot forgotten, so the next call reopens and claims afresh.
    if(!Layout(out offset,out size,out count,out version)){memory.Dispose();memory=null;slot=-1;return false;}
    if(atlas==null)atlas=new TimerGlyphAtlas(options,atlasRoot);
    string value=parts?atlas.Hypertext(elapsed,ReadZoom()):atlas.Hypertext(text,ReadZoom());
    Encoding encoding=(Encoding)Encoding.Default.Clone();
    // Text that the default code page can't represent throws here and becomes RtssPathEncoding,
    // instead of being silently replaced.
    encoding.EncoderFallback=new EncoderExceptionFallback();
    byte[] bytes=encoding.GetBytes(value);
    int textOffset=512,textCapacity=4096;
    // Newer layouts with large entries use a bigger text region; otherwise 4096 bytes at offset
    // 512 are used.
    if(version>=0x00020014&&size>=299520){textOffset=266752;textCapacity=32768;}
    // >= leaves room for the zero terminator written below.
    if(bytes.Length>=textCapacity){Status="RtssTextTooLong";return false;}
    if(!memory.TryAcquire()){Status="RtssBusy";return false;}
    try
    {
    // A slot is reused only while its owner field still carries this instance's string.
    if(slot<1||slot>=count||ReadOwner(offset+slot*size)!=owner)
    {
      slot=-1;
      // The search starts at 1 and claims the first empty slot or slot left by a stopped process.
      for(int candidate=1;candidate<count;candidate++)
      {
       string occupant=ReadOwner(offset+candidate*size);
       if(occupant.Length==0||IsStaleOwner(occupant)){slot=candidate;break;}
      }
      if(slot<0){Status="RtssNoSlot";return false;}
      byte[] identity=new byte[256];
      Encoding.ASCII.GetBytes(owner).CopyTo(identity,0);
      memory.Write(offset+slot*size+256,identity);
     }
     int entry=offset+slot*size;
      // Clears both possible text fields before writing, so the layout not in use shows nothing.
      memory.WriteInt32(entry,0);
      memory.WriteInt32(entry+512,0);
      if(version>=0x00020014&&size>=299520)memory.WriteInt32(entry+266752,0);
      byte[] zeroTerminated=new byte[bytes.Length+1];
      bytes.CopyTo(zeroTerminated,0);
      memory.Write(entry+textOffset,zeroTerminated);
      // The 32-bit value at header offset 32 is incremented after every change, both here and in
      // Hide.
      memory.WriteInt32(32,memory.ReadInt32(32)+1);
      Status="";
      return true;
     }
     finally{memory.Release();}
   }
   catch(EncoderFallbackException){Status="RtssPathEncoding";return false;}
    catch(UnauthorizedAccessException){Status="RtssAccessDenied";return false;}
    catch(IOException){Status="RtssIoError";return false;}
   catch(ArgumentException){Status="RtssRenderError";return false;}
    catch(InvalidOperationException){Status="RtssRenderError";return false;}
  }

  internal bool Hide()
  {
   // Nothing claimed, or no memory, counts as already hidden.
   if(memory==null||slot<1)return true;
   int offset,size,count,version;
   if(!Layout(out offset,out size,out count,out version)||slot>=count){slot=-1;return true;}
   // Up to ten 1-ms retries on the lock; on failure the slot is kept and false returned.
   for(int attempt=0;attempt<10;attempt++)
   {
    if(!memory.TryAcquire()){Thread.Sleep(1);continue;}
    try
    {
     int entry=offset+slot*size;
     // The slot is cleared only while still ours, and its owner field is zeroed so a later scan
     // treats it as empty.
     if(ReadOwner(entry)==owner)
      {
       memory.WriteInt32(entry,0);
       memory.WriteInt32(entry+512,0);
       if(version>=0x00020014&&size>=299520)memory.WriteInt32(entry+266752,0);
       memory.Write(entry+256,new byte[256]);
       memory.WriteInt32(32,memory.ReadInt32(32)+1);
      }
     slot=-1;Status="";return true;
    }
    finally{memory.Release();}
   }
   Status="RtssBusy";return false;
  }

  public void Dispose()
  {
   if(disposed)return;
   disposed=true;
   // finally still releases the memory and atlas if Hide throws.
   try{Hide();}
   finally
   {
    if(memory!=null){memory.Dispose();memory=null;}
    if(atlas!=null){atlas.Dispose();atlas=null;}
   }
  }
 }
}
