/*
 * Turns an elapsed time into display text and converts between the two display models. Format
 * renders either the visible Parts in order, through FormatPart, or the TextTemplate with {time},
 * {hh}, {mm}, {ss} and {fff} placeholders. CreatePreset builds the part list that reproduces a
 * TimeFormat. CreateParts converts a whole template into parts, expanding {time} through
 * CreatePreset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace InputStitch
{
    internal static class TimerText
    {
        internal static string Format(TimeSpan elapsed, TimerOptions options)
        {
            if(options.Parts!=null)
            {
                StringBuilder parts=new StringBuilder();
                foreach(TimerPart part in options.Parts)
                    if(part!=null&&part.Visible)parts.Append(FormatPart(elapsed,part,options.Parts));
                return parts.ToString();
            }
            long ms=Math.Max(0,elapsed.Ticks/TimeSpan.TicksPerMillisecond);
            // Negative spans show as zero. Example: 3,725,042 ms gives s=3725, m=62 and h=1, so
            // hh=01, mm=02, ss=05 and fff=042. h is not wrapped, so 100 hours prints as 100.
            long s=ms/1000,m=s/60,h=s/3600;
            string hh=h.ToString("00",CultureInfo.InvariantCulture),mm=(m%60).ToString("00",CultureInfo.InvariantCulture),ss=(s%60).ToString("00",CultureInfo.InvariantCulture),fff=(ms%1000).ToString("000",CultureInfo.InvariantCulture);
            // With that time, HoursMinutesSecondsMilliseconds gives 01:02:05.042,
            // SecondsMilliseconds gives 3725.042, and any other format gives total minutes,
            // 62:05.042.
            string time=options.TimeFormat==TimerTimeFormat.HoursMinutesSecondsMilliseconds?hh+":"+mm+":"+ss+"."+fff:options.TimeFormat==TimerTimeFormat.SecondsMilliseconds?s.ToString(CultureInfo.InvariantCulture)+"."+fff:m.ToString("00",CultureInfo.InvariantCulture)+":"+ss+"."+fff;
            string template=options.TextTemplate??"{time}";
            StringBuilder value=new StringBuilder(template.Length+16);
            for(int i=0;i<template.Length;i++)
            {
                // Doubled braces escape a literal brace and are checked before placeholders.
                if(i+1<template.Length && template[i]=='{'&&template[i+1]=='{'){value.Append('{');i++;continue;}
                if(i+1<template.Length && template[i]=='}'&&template[i+1]=='}'){value.Append('}');i++;continue;}
                if(template[i]=='{')
                {
                    int end=template.IndexOf('}',i+1);
                    // An unknown name or a brace with no closing one falls through and is copied
                    // literally, so {x} stays {x}.
                    if(end>=0)
                    {
                        string name=template.Substring(i+1,end-i-1); string replacement=null;
                        if(name=="time")replacement=time;else if(name=="hh")replacement=hh;else if(name=="mm")replacement=mm;
                        else if(name=="ss")replacement=ss;else if(name=="fff")replacement=fff;
                        if(replacement!=null){value.Append(replacement);i=end;continue;}
                    }
                }
                value.Append(template[i]);
            }
            return value.ToString();
        }
        internal static string FormatPart(TimeSpan elapsed,TimerPart part,List<TimerPart> all)
        {
            if(part.Kind==TimerPartKind.Text) return part.Text??"";
            long ms=Math.Max(0,elapsed.Ticks/TimeSpan.TicksPerMillisecond),s=ms/1000;
            bool hasHours=false,hasMinutes=false;
            foreach(TimerPart item in all)
                if(item!=null&&item.Visible){hasHours|=item.Kind==TimerPartKind.Hours;hasMinutes|=item.Kind==TimerPartKind.Minutes;}
            // Minutes wrap only when a visible Hours part exists, and seconds only when a visible
            // Hours or Minutes part does, so hidden larger units lose no time. 3,725,042 ms with
            // only Minutes and Seconds visible shows 62 and 05.
            long value=part.Kind==TimerPartKind.Hours?s/3600:
                part.Kind==TimerPartKind.Minutes?(hasHours?(s/60)%60:s/60):
                part.Kind==TimerPartKind.Seconds?(hasHours||hasMinutes?s%60:s):ms%1000;
            int digits=Math.Max(1,Math.Min(part.Kind==TimerPartKind.Milliseconds?3:6,part.Digits));
            // Fewer millisecond digits truncate: 042 becomes 04 for two digits and 0 for one.
            if(part.Kind==TimerPartKind.Milliseconds){if(digits==1)value/=100;else if(digits==2)value/=10;}
            // The format pads to the digit count but never shortens, so 125 minutes with two
            // digits prints 125.
            return value.ToString(new string('0',digits),CultureInfo.InvariantCulture);
        }
        internal static List<TimerPart> CreatePreset(TimerTimeFormat format,TimerOptions styleSource)
        {
            List<TimerPart> parts=new List<TimerPart>(); TimerPartStyle style=TimerPartStyle.FromOptions(styleSource);
            style.Opacity=100;
            if(format==TimerTimeFormat.HoursMinutesSecondsMilliseconds){Add(parts,TimerPartKind.Hours,"",2,style);Add(parts,TimerPartKind.Text,":",2,style);}
            if(format!=TimerTimeFormat.SecondsMilliseconds){Add(parts,TimerPartKind.Minutes,"",2,style);Add(parts,TimerPartKind.Text,":",2,style);}
            // Without an Hours part, minutes are total minutes. In seconds-only format, one digit
            // leaves total seconds unpadded, matching Format for that TimeFormat.
            Add(parts,TimerPartKind.Seconds,"",format==TimerTimeFormat.SecondsMilliseconds?1:2,style);
            Add(parts,TimerPartKind.Text,".",2,style);Add(parts,TimerPartKind.Milliseconds,"",3,style);
            return parts;
        }
        private static void Add(List<TimerPart> parts,TimerPartKind kind,string text,int digits,TimerPartStyle style)
        {parts.Add(new TimerPart{Kind=kind,Text=text,Digits=digits,Style=style.Clone()});}
        internal static List<TimerPart> CreateParts(TimerOptions legacy)
        {
            TimerOptions source=legacy??new TimerOptions();
            List<TimerPart> result=new List<TimerPart>();
            // Existing parts are returned as copies without null entries, rather than rebuilt from
            // the template.
            if(source.Parts!=null) {foreach(TimerPart part in source.Parts)if(part!=null)result.Add(part.Clone());return result;}
            TimerPartStyle style=TimerPartStyle.FromOptions(source);style.Opacity=100;
            StringBuilder segment=new StringBuilder();
            string template=source.TextTemplate??"{time}";
            for(int i=0;i<template.Length;i++)
            {
                if(i+1<template.Length&&template[i]=='{'&&template[i+1]=='{'){segment.Append('{');i++;continue;}
                if(i+1<template.Length&&template[i]=='}'&&template[i+1]=='}'){segment.Append('}');i++;continue;}
                // Uses the same escape and placeholder rules as Format, so an unknown {name} stays
                // in the literal text.
                int end=template[i]=='{'?template.IndexOf('}',i+1):-1;
                string name=end>=0?template.Substring(i+1,end-i-1):"";
                if(name=="time"||name=="hh"||name=="mm"||name=="ss"||name=="fff")
                {
                    // Pending literal text is flushed first, so parts keep the template order.
                    if(segment.Length>0){Add(result,TimerPartKind.Text,segment.ToString(),2,style);segment.Length=0;}
                    if(name=="time")result.AddRange(CreatePreset(source.TimeFormat,source));
                    else Add(result,name=="hh"?TimerPartKind.Hours:name=="mm"?TimerPartKind.Minutes:
                        name=="ss"?TimerPartKind.Seconds:TimerPartKind.Milliseconds,"",name=="fff"?3:2,style);
                    i=end;continue;
                }
                segment.Append(template[i]);
            }
            if(segment.Length>0)Add(result,TimerPartKind.Text,segment.ToString(),2,style);
            return result;
        }
    }
}
