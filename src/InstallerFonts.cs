/*
 * Loads two embedded font files into a PrivateFontCollection and also registers them with GDI for
 * the process, then hands out Font objects by family name. The unmanaged copies of the font data
 * stay allocated until Dispose, which releases the collection first, then the GDI registrations,
 * then the memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
namespace Drift.Setup {
 internal sealed class InstallerFonts:IDisposable {
  private readonly PrivateFontCollection collection=new PrivateFontCollection();private readonly List<IntPtr> buffers=new List<IntPtr>();private readonly List<IntPtr> registrations=new List<IntPtr>();private bool disposed;
  [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr data,uint length,IntPtr reserved,ref uint count);
  [DllImport("gdi32.dll")] private static extern bool RemoveFontMemResourceEx(IntPtr handle);
  public InstallerFonts() { Add("Drift.SyneRegular");Add("Drift.SyneExtraBold"); }
  private void Add(string resource) {
   using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){
    using(MemoryStream data=new MemoryStream()){
     // A missing resource throws before any memory is allocated.
     if(stream==null)throw new InvalidOperationException("The installer font is missing. Download a fresh copy.");else stream.CopyTo(data);
     // The buffer is recorded before anything else can fail, so Dispose still frees it.
     byte[] bytes=data.ToArray();IntPtr buffer=Marshal.AllocCoTaskMem(bytes.Length);buffers.Add(buffer);Marshal.Copy(bytes,0,buffer,bytes.Length);
     // If GDI registration fails it is ignored, and only non-zero handles are kept for removal.
     collection.AddMemoryFont(buffer,bytes.Length);uint imported=0;IntPtr handle=AddFontMemResourceEx(buffer,(uint)bytes.Length,IntPtr.Zero,ref imported);if(handle!=IntPtr.Zero)registrations.Add(handle);
    }
   }
  }
  public Font Create(float size,bool extraBold) {
   // Family names must match exactly. The regular style is used because the weight comes from the
   // family itself.
   string name=extraBold?"Syne ExtraBold":"Syne";foreach(FontFamily family in collection.Families)if(family.Name==name)return new Font(family,size,FontStyle.Regular);
   throw new InvalidOperationException("The installer font is incomplete. Download a fresh copy.");
  }
  public void Dispose() {
   // The disposed flag makes later calls do nothing.
   if(disposed)return;disposed=true;collection.Dispose();
   foreach(IntPtr handle in registrations)RemoveFontMemResourceEx(handle);
   foreach(IntPtr buffer in buffers)Marshal.FreeCoTaskMem(buffer);
  }
 }
}
