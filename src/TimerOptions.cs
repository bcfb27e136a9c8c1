/*
 * Holds the saved settings of the on-screen timer and the rules that bring loaded values back into
 * range. TimerOptions carries the global font, placement, control and hotkey settings. When Parts
 * is null the display comes from TextTemplate; otherwise it comes from the TimerPart entries, each
 * with its own TimerPartStyle. The lists are XmlIgnore and reach XmlSerializer through array
 * wrappers, so a null list is written as no element and read back as null. Normalize repairs
 * enums, clamps numbers, drops invalid hotkeys and caps sizes, and TimerPartStyle reuses it by
 * round-tripping through a TimerOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace InputStitch
{
    [Serializable]
    public sealed class TimerPartStyle
    {
        public string FontFamily="Microsoft YaHei UI"; public float FontSize=28;
        public bool Bold,Italic; public bool Outline=true; public float OutlineWidth=2;
        public float LetterSpacing; public int Opacity=100; public string Color="#FFFFFF",OutlineColor="#000000";
        public TimerPartStyle Clone(){return (TimerPartStyle)MemberwiseClone();}
        /// <summary>
        /// Copies only the style fields. Every other field of the result keeps its TimerOptions
        /// default, so Normalize and SameRendering act on the style alone.
        /// </summary>
        internal TimerOptions ToOptions(){return new TimerOptions{FontFamily=FontFamily,FontSize=FontSize,
            Bold=Bold,Italic=Italic,Outline=Outline,OutlineWidth=OutlineWidth,
            LetterSpacing=LetterSpacing,Color=Color,OutlineColor=OutlineColor,Opacity=Opacity};}
        public static TimerPartStyle FromOptions(TimerOptions value){TimerOptions source=value??new TimerOptions();
            return new TimerPartStyle{FontFamily=source.FontFamily,FontSize=source.FontSize,
            Bold=source.Bold,Italic=source.Italic,Outline=source.Outline,
            OutlineWidth=source.OutlineWidth,LetterSpacing=source.LetterSpacing,
            Color=source.Color,OutlineColor=source.OutlineColor,Opacity=source.Opacity};}
        public void Normalize()
        {
            // Reuses TimerOptions.Normalize so parts and the global style share ranges and
            // fallbacks. For example, a FontSize of NaN becomes 28 and 200 becomes 160.
            TimerOptions value=ToOptions();
            value.Normalize();
            FontFamily=value.FontFamily;FontSize=value.FontSize;Bold=value.Bold;Italic=value.Italic;
            Outline=value.Outline;OutlineWidth=value.OutlineWidth;LetterSpacing=value.LetterSpacing;
            Color=value.Color;OutlineColor=value.OutlineColor;Opacity=value.Opacity;
        }
        internal bool Same(TimerPartStyle other)
        {
            return other!=null && ToOptions().SameRendering(other.ToOptions());
        }
    }

    [Serializable]
    public sealed class TimerPart
    {
        public TimerPartKind Kind;
        public bool Visible=true; public string Text="";
        public int Digits=2; public TimerPartStyle Style=new TimerPartStyle();
        /// <summary>
        /// MemberwiseClone shares Style, so it is replaced with its own copy, and a null Style
        /// becomes a default one.
        /// </summary>
        public TimerPart Clone(){TimerPart result=(TimerPart)MemberwiseClone();
            result.Style=(Style??new TimerPartStyle()).Clone();return result;}
        public void Normalize()
        {
            if(!Enum.IsDefined(typeof(TimerPartKind),Kind)) Kind=TimerPartKind.Text;
            // Folds CRLF and lone CR into LF, so line breaks do not depend on the source's line
            // endings.
            Text=(Text??"").Replace("\r\n","\n").Replace('\r','\n');
            if(Text.Length>512)Text=Text.Substring(0,512);
            // Milliseconds can show at most three digits, and other kinds up to six.
            Digits=CrosshairOptions.Limit(Digits,1,Kind==TimerPartKind.Milliseconds?3:6);
            if(Style==null)Style=new TimerPartStyle();
            Style.Normalize();
        }
    }

    [Serializable]
    public sealed class TimerOptions
    {
        public bool Enabled; public bool Visible=true;
        public TimerBackend Backend;
        public string FontFamily="Microsoft YaHei UI"; public float FontSize=28;
        public bool Bold,Italic; public bool Outline=true; public float OutlineWidth=2;
        public float LetterSpacing;
        public string Color="#FFFFFF",OutlineColor="#000000";
        public int Opacity=100; public string MonitorDevice="";
        public int X=24,Y=24; public TimerTimeFormat TimeFormat;
        public string TextTemplate="{time}";
        [DefaultValue(TimerControlMode.Independent)]
        public TimerControlMode ControlMode=TimerControlMode.Independent;
        [DefaultValue(50)]public int UpdateIntervalMs=50;
        [DefaultValue(0.0f)]public float LineSpacing;
        /// <summary>
        /// Serialized through SerializedShortcutRules. The getter returns a fresh array and the
        /// setter builds a fresh list, so XmlSerializer never holds the live list.
        /// </summary>
        [XmlIgnore]public List<TimerShortcutRule> ShortcutRules;
        [XmlArray("ShortcutRules")][XmlArrayItem("Rule")]
        public TimerShortcutRule[] SerializedShortcutRules
        {
            get{return ShortcutRules==null?null:ShortcutRules.ToArray();}
            set{ShortcutRules=value==null?null:new List<TimerShortcutRule>(value);}
        }
        /// <summary>
        /// XmlSerializer calls ShouldSerialize{Member}. Returning false for a null list omits the
        /// element, so it loads back as null rather than empty.
        /// </summary>
        public bool ShouldSerializeSerializedShortcutRules(){return ShortcutRules!=null;}
        [XmlElement(IsNullable=true)]public TriggerSpec StartPauseHotkey;
        [XmlElement(IsNullable=true)]public TriggerSpec ResetHotkey;
        [XmlElement(IsNullable=true)]public TriggerSpec VisibilityHotkey;
        /// <summary>
        /// Null selects template rendering from TextTemplate in TimerText and TimerTextRenderer. A
        /// non-null list, even an empty one, renders parts only.
        /// </summary>
        [XmlIgnore]public List<TimerPart> Parts;
        [XmlArray("Parts",IsNullable=false)][XmlArrayItem("Part")]
        public TimerPart[] SerializedParts
        {
            get{return Parts==null?null:Parts.ToArray();}
            set{Parts=value==null?null:new List<TimerPart>(value);}
        }
        public bool ShouldSerializeSerializedParts(){return Parts!=null;}
        public TimerOptions Clone()
        {
            // MemberwiseClone shares references, so the hotkeys and both lists are copied below.
            // Null entries are dropped from the copied lists.
            TimerOptions result=(TimerOptions)MemberwiseClone();
            result.StartPauseHotkey=StartPauseHotkey==null?null:StartPauseHotkey.Clone();
            result.ResetHotkey=ResetHotkey==null?null:ResetHotkey.Clone();
            result.VisibilityHotkey=VisibilityHotkey==null?null:VisibilityHotkey.Clone();
            if(Parts!=null)
            {
                result.Parts=new List<TimerPart>();
                foreach(TimerPart part in Parts) if(part!=null)result.Parts.Add(part.Clone());
            }
            if(ShortcutRules!=null)
            {
                result.ShortcutRules=new List<TimerShortcutRule>();
                foreach(TimerShortcutRule rule in ShortcutRules)
                    if(rule!=null)result.ShortcutRules.Add(rule.Clone());
            }
            return result;
        }
        internal bool SameRendering(TimerOptions other)
        {
            // Covers only what changes the drawn text. Position, visibility, hotkeys, control
            // mode, backend and update interval are left out.
            return other!=null && FontFamily==other.FontFamily && FontSize==other.FontSize
                && Bold==other.Bold && Italic==other.Italic && Outline==other.Outline
                && OutlineWidth==other.OutlineWidth && LetterSpacing==other.LetterSpacing
                && Color==other.Color && OutlineColor==other.OutlineColor && Opacity==other.Opacity
                && TextTemplate==other.TextTemplate && TimeFormat==other.TimeFormat
                && LineSpacing==other.LineSpacing && SameParts(Parts,other.Parts);
        }
        private static bool SameParts(List<TimerPart> a,List<TimerPart> b)
        {
            // Two null lists match, and one null list never does. Parts are compared in order, and
            // a null entry matches only a null entry at the same index.
            if(a==null||b==null)return a==b;
            if(a.Count!=b.Count)return false;
            for(int i=0;i<a.Count;i++)
            {
                TimerPart left=a[i],right=b[i];
                if(left==null||right==null){if(left!=right)return false;continue;}
                if(left.Kind!=right.Kind||left.Visible!=right.Visible||left.Text!=right.Text
                   ||left.Digits!=right.Digits||!left.Style.Same(right.Style))return false;
            }
            return true;
        }
        internal void Normalize()
        {
            if(!Enum.IsDefined(typeof(TimerBackend),Backend))Backend=TimerBackend.Desktop;
            if(!Enum.IsDefined(typeof(TimerTimeFormat),TimeFormat))TimeFormat=TimerTimeFormat.MinutesSecondsMilliseconds;
            if(!Enum.IsDefined(typeof(TimerControlMode),ControlMode))ControlMode=TimerControlMode.Independent;
            UpdateIntervalMs=CrosshairOptions.Limit(UpdateIntervalMs,16,5000);
            // The float settings go through Limit below, which also maps NaN and infinities to the
            // fallback.
            LineSpacing=Limit(LineSpacing,-64,160,0);
            FontFamily=string.IsNullOrWhiteSpace(FontFamily)?"Microsoft YaHei UI":FontFamily;
            if(FontFamily.Length>128)FontFamily=FontFamily.Substring(0,128);
            FontSize=Limit(FontSize,8,160,28);OutlineWidth=Limit(OutlineWidth,0,12,2);LetterSpacing=Limit(LetterSpacing,-4,40,0);
            Opacity=CrosshairOptions.Limit(Opacity,0,100);X=CrosshairOptions.Limit(X,-16384,16384);Y=CrosshairOptions.Limit(Y,-16384,16384);
            MonitorDevice=MonitorDevice??"";
            TextTemplate=(TextTemplate??"{time}").Replace("\r\n","\n").Replace('\r','\n');
            if(TextTemplate.Length>512)TextTemplate=TextTemplate.Substring(0,512);
            // Colours are parsed with the given default as fallback and rewritten through
            // CrosshairOptions.Hex.
            Color=CrosshairOptions.Hex(CrosshairOptions.ParseColor(Color,"#FFFFFF"));
            OutlineColor=CrosshairOptions.Hex(CrosshairOptions.ParseColor(OutlineColor,"#000000"));
            if(!ValidHotkey(StartPauseHotkey))StartPauseHotkey=null;
            if(!ValidHotkey(ResetHotkey))ResetHotkey=null;
            if(!ValidHotkey(VisibilityHotkey))VisibilityHotkey=null;
            if(ShortcutRules!=null)
            {
                // Null rules are dropped before the count cap, so the first 16 non-null rules are
                // kept. This shifts the key numbers Resolve uses for the rules that follow.
                ShortcutRules.RemoveAll(rule=>rule==null);
                if(ShortcutRules.Count>16)ShortcutRules.RemoveRange(16,ShortcutRules.Count-16);
                foreach(TimerShortcutRule rule in ShortcutRules)
                {
                    rule.Normalize();
                    if(!ValidHotkey(rule.Hotkey))rule.Hotkey=null;
                }
            }
            if(Parts!=null)
            {
                List<TimerPart> result=new List<TimerPart>();
                // All kept parts share one 512-character text budget, and at most 32 parts are
                // kept. For texts of 500 and 30 characters, the second is cut to 12 and any later
                // part gets empty text.
                int remaining=512;
                foreach(TimerPart part in Parts)
                {
                    if(part==null)continue;
                    if(result.Count==32)break;
                    part.Normalize();
                    if(part.Text.Length>remaining)part.Text=part.Text.Substring(0,remaining);
                    remaining-=part.Text.Length;
                    result.Add(part);
                }
                // The list is replaced, so null entries and parts beyond 32 are gone.
                Parts=result;
            }
        }
        private static float Limit(float value,float min,float max,float fallback)
        {
            // Limit(200,8,160,28) gives 160, and Limit(NaN,8,160,28) gives 28.
            return float.IsNaN(value)||float.IsInfinity(value)?fallback:Math.Max(min,Math.Min(max,value));
        }
        private static bool ValidHotkey(TriggerSpec key)
        {
            // Null counts as valid and means no key is assigned. Otherwise only keyboard triggers
            // with a virtual-key code from 1 to 254 that is not a modifier pass.
            return key==null||(key.Kind==InputKind.Keyboard && key.VirtualKey>0 && key.VirtualKey<255
                && !ModifierSafetyPolicy.IsModifierVirtualKey(key.VirtualKey));
        }
    }
}
