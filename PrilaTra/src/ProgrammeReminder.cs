/*
 * Books Windows Task Scheduler reminders for guide programmes through late-bound COM calls.
 * Connect returns the connected scheduler service, Name gives a repeatable task name, and Exists
 * looks that name up in a folder. Set then registers a one-shot task whose PowerShell action,
 * built by Command, shows the title in a message box.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using PrilaTra.Core;
namespace PrilaTra;
static class ProgrammeReminder {
 internal static string Name(string sid,string account,string channel,DateTimeOffset start)
  {
   using var h=SHA256.Create();
   // A JSON array keeps the four fields apart, so ("a","bc") and ("ab","c") hash differently, and
   // a start in whole invariant-culture Unix seconds gives the same name for the same booking.
   var b=JsonSerializer.SerializeToUtf8Bytes(new[]{sid,account,channel,start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)});
   return "GALRETO-EPG-"+Convert.ToHexString(h.ComputeHash(b))[..32];
  }
 internal static string Command(string title)
  {
   // Base64 keeps quotes in the title from ending the single-quoted PowerShell literal.
   var title64=Convert.ToBase64String(Encoding.UTF8.GetBytes(title.Length>240?title[..240]:title));
   var script="Add-Type -AssemblyName PresentationFramework; $s=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('"+title64+"')); [void][Windows.MessageBox]::Show($s,'GALRETO')";
   // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces.
   return "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
  }
 /// <summary>
 /// The guide rows a reminder can still be booked for: Set refuses a programme that has started,
 /// so only those starting after now stay, soonest first.
 /// </summary>
 internal static List<EpgProgramme> Coming(IEnumerable<EpgProgramme> rows,DateTimeOffset now)=>rows.Where(p=>p.Start>now).OrderBy(p=>p.Start).ToList();
 internal static object Connect()
  {
   var t=Type.GetTypeFromProgID("Schedule.Service",true)!;var s=Activator.CreateInstance(t)!;dynamic d=s;d.Connect();return s;
  }
 internal static bool Exists(object folder,string name)
  {
   // The not-found HRESULT means no such task and gives false; other COM errors propagate.
   try{dynamic f=folder;return f.GetTask(name)!=null;}catch(System.Runtime.InteropServices.COMException ex)when(ex.HResult==unchecked((int)0x80070002)){return false;}
  }
 internal static void Set(object service,object folder,string name,string sid,string title,DateTimeOffset start)
  {
   static string Boundary(DateTimeOffset t)=>t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture);
   // For a 20:00 start the trigger is 19:59; at 19:59:30 that is past, so the boundary becomes now
   // plus two seconds.
   var trigger=start.AddMinutes(-1);var now=DateTimeOffset.UtcNow;if(start<=now)throw new InvalidOperationException();
   dynamic def=((dynamic)service).NewTask(0);
   def.RegistrationInfo.Description="GALRETO programme reminder";
   def.Principal.UserId=sid;
   def.Principal.LogonType=3;def.Principal.RunLevel=0;
   def.Settings.StartWhenAvailable=true;def.Settings.DisallowStartIfOnBatteries=false;def.Settings.StopIfGoingOnBatteries=false;
   def.Settings.DeleteExpiredTaskAfter="PT1M";def.Settings.ExecutionTimeLimit="PT10M";
   // The end boundary, five minutes after start, lets DeleteExpiredTaskAfter remove the task a
   // minute later.
   dynamic t=def.Triggers.Create(1);t.StartBoundary=Boundary(trigger>now?trigger:now.AddSeconds(2));t.EndBoundary=Boundary(start.AddMinutes(5));
   dynamic a=def.Actions.Create(0);
   a.Path=Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe");
   a.Arguments=Command(title);
   ((dynamic)folder).RegisterTaskDefinition(name,def,6,sid,null,3,null);
  }
}
