/*
 * Packages the app's lifecycle history into a zip and collects recent crash-related Windows
 * Application log entries for the client and launcher executables. LifecyclePackage.Write adds a
 * JSON copy of the archive and a readable text rendering of its sessions and events.
 * LifecycleWindowsEvents.Read queries the log through wevtapi and renders each record to XML. It
 * passes that XML to Parse, which keeps only matching providers, event IDs and executable names.
 * Read stops at fixed count and time bounds and records in Coverage how the scan ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

internal static class LifecyclePackage
{
    public static void Write(ZipArchive zip, LifecycleArchive archive)
    {
        if (archive == null) return;
        var data = Wire.Encode(archive);
        // 2097152 bytes is 2 MiB; the check runs before any CreateEntry, so an oversized archive
        // throws without adding either entry.
        if (data.Length > 2097152) throw new InvalidDataException("Lifecycle limit");
        using (var stream = zip.CreateEntry("lifecycle.json").Open())
            stream.Write(data, 0, data.Length);
        // The writer uses UTF-8 without a byte order mark and is disposed when the method ends,
        // which flushes the text entry.
        using var text = new StreamWriter(zip.CreateEntry("lifecycle.txt").Open(), new UTF8Encoding(false));
        text.WriteLine("Start-/Fenster-/Tray-/Beendigungsverlauf; UTC. Fehlender Abschluss beweist keinen Absturz. TrayRequested belegt die Windows-Anforderung, nicht die sichtbare Darstellung. UI age: Zeit seit letzter Dispatcher-Antwort, normaler Abstand zehn Sekunden. Maximal 16 Prozesse / 14 Tage und 192 Ereignisse je Prozess, erste 48 bleiben erhalten. Keine rohen Argumente, Pfade oder Fehlertexte.");
        text.WriteLine("Coverage: " + archive.Coverage + "; PersistenceFailures: " + archive.PersistenceFailures);
        foreach (var session in archive.Sessions)
        {
            // Each session gets one header line, followed by its events with Unix-millisecond
            // times rendered as round-trip ISO 8601 strings.
            text.WriteLine(session.Session + " | PID " + session.ProcessId + " | Parent " + session.ParentSession + " / " + session.ParentProcessId + " | " + session.Version + " | Launcher " + session.Launcher + " | ExitObserved " + session.ExitObserved + " | Omitted " + session.OmittedEvents);
            foreach (var item in session.Events)
                text.WriteLine(DateTimeOffset.FromUnixTimeMilliseconds(item.UtcMilliseconds).ToString("O") + " | " + item.Event + " | " + item.Reason + " | code " + item.Code + " | HRESULT " + item.HResult + " | PID " + item.RelatedProcessId + " | visible " + item.Visible + " | taskbar " + item.Taskbar + " | tray-requested " + item.TrayRequested + " | UI age ms " + item.UiDelayMilliseconds);
        }
    }
}

public sealed class LifecycleWindowsEvent { public int EventId{get;set;} public long UtcMilliseconds{get;set;} public string Application{get;set;}=""; public uint? ExceptionCode{get;set;} public uint? ProcessId{get;set;} }
/// <summary>
/// NativeError is set only for the QueryFailed and ReadFailed outcomes.
/// </summary>
public sealed class LifecycleWindowsReport { public string Coverage{get;set;}="NotCollected"; public List<LifecycleWindowsEvent> Events{get;set;}=new(); public int? NativeError{get;set;} public int Examined{get;set;} }
public static class LifecycleWindowsEvents
{
    [DllImport("wevtapi.dll", SetLastError=true, CharSet=CharSet.Unicode)] private static extern IntPtr EvtQuery(IntPtr session,string path,string query,int flags); [DllImport("wevtapi.dll", SetLastError=true)] private static extern bool EvtNext(IntPtr result,int size,[Out] IntPtr[] events,int timeout,int flags,out int returned); [DllImport("wevtapi.dll", SetLastError=true)] private static extern bool EvtRender(IntPtr context,IntPtr evt,int flags,int size,IntPtr buffer,out int used,out int count); [DllImport("wevtapi.dll")] private static extern bool EvtClose(IntPtr handle);
    /// <summary>
    /// Only OutOfMemoryException escapes; any other exception, including malformed XML from Parse,
    /// sets Coverage to "Unavailable" and keeps events already collected.
    /// </summary>
    public static LifecycleWindowsReport Read()
    {
        var report=new LifecycleWindowsReport(); IntPtr query=IntPtr.Zero;
        try
        {
            // The time filter admits records at most 1209600000 ms old, which is 14 days.
            query=EvtQuery(IntPtr.Zero,"Application","*[System[(EventID=1000 or EventID=1001 or EventID=1026) and TimeCreated[timediff(@SystemTime) <= 1209600000]]]",0x201);
            if(query==IntPtr.Zero){report.Coverage="QueryFailed";report.NativeError=Marshal.GetLastWin32Error();return report;}
            var clock=Stopwatch.StartNew();
            IntPtr[] one=new IntPtr[1];
            // Reading stops after 256 examined records, 32 kept events or two seconds, whichever
            // comes first.
            while(report.Examined<256&&report.Events.Count<32&&clock.Elapsed.TotalSeconds<2)
            {
                bool read=EvtNext(query,1,one,0,0,out var returned);
                // Error 259 is treated as the end of results, meaning the whole 14-day window was
                // read.
                if(!read){int error=Marshal.GetLastWin32Error();report.Coverage=error==259?"CompleteWindow":"ReadFailed";if(error!=259)report.NativeError=error;return report;}
                if(returned==0)break;
                try
                {
                    report.Examined++;
                    // The first render call passes a zero-size buffer only to learn the required
                    // size in bytes.
                    EvtRender(IntPtr.Zero,one[0],1,0,IntPtr.Zero,out var needed,out _);
                    // Records over 128 KiB are skipped but still counted in Examined, and the
                    // finally below still closes their handle.
                    if(needed<=0||needed>128*1024)continue;
                    IntPtr buffer=Marshal.AllocHGlobal(needed);
                    try
                    {
                        if(EvtRender(IntPtr.Zero,one[0],1,needed,buffer,out _,out _))
                        {
                            var item=Parse(Marshal.PtrToStringUni(buffer)??"");
                            if(item!=null)report.Events.Add(item);
                        }
                    }finally{Marshal.FreeHGlobal(buffer);}
                }finally{EvtClose(one[0]);}
            }
            // Reached when a bound stops the loop or EvtNext returns no record, so the window may
            // be only partly covered.
            report.Coverage="BoundedWindow";return report;
        }catch(Exception e) when(e is not OutOfMemoryException){report.Coverage="Unavailable";return report;}
        finally{if(query!=IntPtr.Zero)EvtClose(query);}
    }
    /// <summary>
    /// Returns null for other providers, executables or event IDs, or a missing or unparsable
    /// creation time.
    /// </summary>
    public static LifecycleWindowsEvent? Parse(string xml)
    {
        var root=XElement.Parse(xml);XNamespace ns="http://schemas.microsoft.com/win/2004/08/events/event";
        var system=root.Element(ns+"System");var provider=(string?)system?.Element(ns+"Provider")?.Attribute("Name");
        if(provider!="Application Error"&&provider!="Windows Error Reporting"&&provider!=".NET Runtime")return null;
        var values=root.Element(ns+"EventData")?.Elements(ns+"Data").ToArray()??Array.Empty<XElement>();
        // The first AppName, P1 or param1 value equal to one of the two accepted executable names,
        // ignoring case, is used.
        var app=values.Where(v=>new[]{"AppName","P1","param1"}.Contains((string?)v.Attribute("Name"))).Select(v=>v.Value).FirstOrDefault(v=>v.Equals("GALREDOR.exe",StringComparison.OrdinalIgnoreCase)||v.Equals("CYVATO_Bootstrap.exe",StringComparison.OrdinalIgnoreCase));
        // Accepts values with or without a "0x" prefix, so "0x1A" and "1A" both give 26.
        uint? Hex(string name){var text=values.FirstOrDefault(v=>(string?)v.Attribute("Name")==name)?.Value;if(text==null)return null;if(text.StartsWith("0x",StringComparison.OrdinalIgnoreCase))text=text[2..];return uint.TryParse(text,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var value)?value:null;}
        if(app==null)return null;
        // Rechecks the query's three IDs because Parse is public and may receive XML from another
        // source.
        if(!int.TryParse(system?.Element(ns+"EventID")?.Value,out var id)||!new[]{1000,1001,1026}.Contains(id))return null;
        if(!DateTimeOffset.TryParse((string?)system?.Element(ns+"TimeCreated")?.Attribute("SystemTime"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var time))return null;
        // A creation time without an offset is assumed to be UTC.
        return new LifecycleWindowsEvent{EventId=id,UtcMilliseconds=time.ToUnixTimeMilliseconds(),Application=app.Equals("GALREDOR.exe",StringComparison.OrdinalIgnoreCase)?"Client":"Launcher",ExceptionCode=Hex("ExceptionCode"),ProcessId=Hex("ProcessId")};
    }
}
