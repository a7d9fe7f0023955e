/*
 * Checks that the volume holding a directory has room for a requested byte count on top of a fixed
 * 64 MiB reserve. If not, it throws an IOException with a fixed message and HRESULT.
 */
using System.ComponentModel; using System.IO; using System.Runtime.InteropServices;
namespace GALREDOR.Infrastructure {
 internal static class ContentDiskSpace {
  const long Reserve=67_108_864;
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetDiskFreeSpaceEx(string directory,out ulong available,out ulong total,out ulong free);
  internal static void RequireAvailable(string directory,long required)
  {
   if(required==0)return;
   // The extended-length prefix lets the query exceed MAX_PATH.
   string full=Path.GetFullPath(directory);
   if(!full.StartsWith("\\\\?\\",StringComparison.Ordinal))full=full.StartsWith("\\\\",StringComparison.Ordinal)?"\\\\?\\UNC\\"+full[2..]:"\\\\?\\"+full;
   if(!GetDiskFreeSpaceEx(full,out ulong freeToCaller,out _,out _))throw new Win32Exception(Marshal.GetLastWin32Error());
   // The unsigned free-space value is capped at long.MaxValue so the cast cannot turn negative.
   RequireBudget((long)Math.Min(freeToCaller,long.MaxValue),required);
  }
  static void RequireBudget(long available,long required)
  {
   if(available<0||required<0)throw new ArgumentOutOfRangeException();
   // The reserve is never handed out. For example, with 100 MiB available and a 40 MiB request, 40
   // is more than the 36 MiB left after the reserve, so the call throws.
   if(required>0&&(available<Reserve||required>available-Reserve))
    throw new IOException("Zu wenig freier Speicher für die Paketvorbereitung. Vorhandene Inhalte und der gespeicherte Auftrag bleiben erhalten.",unchecked((int)0x80070070));
  }
 }
}
