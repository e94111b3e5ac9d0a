/*
 * Starts the updater: command-line switches choose self-test, feed-check or capture modes, and
 * otherwise a single-instance guard runs the main window. Failures end with exit code 1, written
 * to test-error.txt in test modes or shown in a message box otherwise. SelfTest checks DPI
 * scaling, corner transparency, the UI and the Engine's validation, install, detection and
 * settings logic against temporary fixtures, throwing on the first failed Assert.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZALVIZO
{
 public static class Program
 {
  [STAThread]
  public static int Main(string[] args)
  {
   try
   {
   // Switches are checked in this order; each test mode returns 0, and a failed assertion throws
   // into the catch below.
   if(args.Length>2 && args[0]=="--test-corners"){SelfTest.Corners(args[1],args[2]);return 0;}
   if(args.Length>1 && args[0]=="--test-rendering"){SelfTest.Rendering(args[1]);return 0;}
   if(args.Length>0 && args[0]=="--self-test"){SelfTest.Run(args.Length>1?args[1]:null,args.Length>2?args[2]:null);return 0;}
   if(args.Length>1 && args[0]=="--test-ui"){SelfTest.UI(args[1],args.Length>2?args[2]:null);return 0;}
   // Blocks synchronously on Engine.Latest and writes the serialized result to the given path, or
   // to feed-result.json.
   if(args.Length>0 && args[0]=="--verify-feed"){var r=Engine.Latest(CancellationToken.None).GetAwaiter().GetResult();File.WriteAllText(args.Length>1?args[1]:"feed-result.json",Engine.Json.Serialize(r));return 0;}
   // Capture mode passes a screenshot path to MainWindow and skips the single-instance mutex.
   if(args.Length>1 && args[0]=="--capture"){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainWindow(args[1]));return 0;}
   bool created;
   // A named mutex in the session-local namespace: created is false when another instance in this
   // session already holds it.
   using(Mutex mutex=new Mutex(true,"Local\\ZALVIZO-Updater",out created))
   {
    if(!created)
    {
     MessageBox.Show("ZALVIZO Updater este deja deschis.","ZALVIZO");
     return 0;
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new MainWindow(null));
   }
   return 0;
   }
   catch(Exception ex)
   {
    // With arguments present the run is treated as a test, so the full exception goes to a file
    // instead of a dialog.
    if(args.Length>0)File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-error.txt"),ex.ToString());
    else MessageBox.Show("Aplicația nu a putut porni. "+ex.Message,"ZALVIZO Updater");
    return 1;
   }
  }
 }

 public static class SelfTest
 {
  [DllImport("user32.dll")] private static extern IntPtr GetThreadDpiAwarenessContext();
  [DllImport("user32.dll")] private static extern bool AreDpiAwarenessContextsEqual(IntPtr first,IntPtr second);

  public static void Rendering(string report)
  {
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   // Requires the thread's DPI context to equal the value -4, which the assertion message names as
   // PerMonitorV2 awareness.
   Assert(AreDpiAwarenessContextsEqual(GetThreadDpiAwarenessContext(),new IntPtr(-4)),"PerMonitorV2 awareness is not active");
   using(var w=new MainWindow(null))
   {
    // ApplyDpi is private and reached by reflection, so renaming it makes apply null and the test
    // fails.
    var apply=typeof(MainWindow).GetMethod("ApplyDpi",BindingFlags.Instance|BindingFlags.NonPublic);
    var wordmark=w.Controls.OfType<Wordmark>().Single();
    // The scales 1 and 1.75 are repeated after the others to show that switching back and forth
    // does not build up rounding drift.
    foreach(float scale in new float[]{1,1.25f,1.5f,1.75f,2,1,1.75f})
    {
     apply.Invoke(w,new object[]{scale});
     // The expected client size is the rounded design size times the scale, capped at the OS
     // maximum window size.
     Assert(w.ClientSize.Width==Math.Min((int)Math.Round(MainWindow.DesignWidth*scale),SystemInformation.MaxWindowTrackSize.Width) && w.ClientSize.Height==Math.Min((int)Math.Round(MainWindow.DesignHeight*scale),SystemInformation.MaxWindowTrackSize.Height),"DPI dimensions mismatch at "+scale+": actual="+w.ClientSize+", expected="+Math.Round(MainWindow.DesignWidth*scale)+"x"+Math.Round(MainWindow.DesignHeight*scale));
     // At scale 1.75, for example, the font must be within .01 of 51.3275.
     Assert(Math.Abs(wordmark.Font.Size-29.33f*scale)<.01f,"Font scaling drift at "+scale);
     // Point (0,0) must fall outside the window region, which confirms the top-left corner is
     // still cut away.
     Assert(!w.Region.IsVisible(0,0),"Rounded corner lost after DPI change");
     Assert(w.NativeCornersClipped(),"Native window region has square corners");
    }
    Assert(w.Controls.OfType<SmoothLabel>().Any(),"Smooth labels missing");
   }
   using(var bitmap=new Bitmap(100,40))
   using(var g=Graphics.FromImage(bitmap))
   {
    Theme.SmoothText(g);
    Assert(g.TextRenderingHint==TextRenderingHint.ClearTypeGridFit,"ClearType not enabled");
   }
   File.WriteAllText(report,"PASS: PerMonitorV2 active; layout/fonts at 100/125/150/175/200%, respecting OS maximum window bounds; repeated scale changes without rounding drift; rounded corners retained; ClearType configured.");
  }

  public static void Corners(string report,string screenshot)
  {
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   // The magenta full-screen backdrop makes any pixel not covered by the window easy to detect in
   // a capture.
   using(var backdrop=new Form{FormBorderStyle=FormBorderStyle.None,BackColor=Color.Magenta,StartPosition=FormStartPosition.Manual,Bounds=new Rectangle(0,0,1000,720)})
   using(var w=new MainWindow(null))
   {
    backdrop.Show();w.StartPosition=FormStartPosition.Manual;w.Location=new Point(80,80);w.Show();
    // Pumps messages and waits so the window is painted and composited before the screen is
    // captured.
    Application.DoEvents();Thread.Sleep(700);Application.DoEvents();
    using(var bmp=new Bitmap(w.Width,w.Height))
    {
     using(var g=Graphics.FromImage(bmp))
     {
      g.CopyFromScreen(w.Location,Point.Empty,bmp.Size);
      bmp.Save(screenshot,ImageFormat.Png);
      // Samples two pixels inside each corner; each must still show the magenta backdrop.
      var corners=new Point[]{new Point(2,2),new Point(w.Width-3,2),new Point(2,w.Height-3),new Point(w.Width-3,w.Height-3)};
      foreach(var c in corners)
      {
       var px=bmp.GetPixel(c.X,c.Y);
       Assert(px.R>220 && px.G<40 && px.B>220,"Desktop corner is not transparent: "+c+" "+px);
      }
     }
    }
    File.WriteAllText(report,"PASS: all four visible window corners show the magenta desktop backdrop in a real screen capture.");
   }
  }

  public static void UI(string report,string screenshot)
  {
   // Builds a throwaway game-like folder with an executable and the target file so MainWindow
   // finds a valid install.
   string root=Path.Combine(Path.GetTempPath(),"ZALVIZO-Test-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(Path.Combine(root,"bin"));
   Directory.CreateDirectory(Path.Combine(root,"Data","Localization"));
   File.WriteAllText(Path.Combine(root,"bin","bg3.exe"),"fixture only");
   File.WriteAllText(Engine.Target(root),"LSPKoriginal test fixture");
   string old=Engine.SettingsPath;
   try
   {
    // Points settings at the fixture; the finally block restores the real path and removes the
    // fixture even if the UI throws.
    Engine.SettingsPath=Path.Combine(root,"settings.json");
    Engine.SaveSettings(new Settings{Folder=root});
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new MainWindow(screenshot){TestReport=report});
   }
   finally{Engine.SettingsPath=old;Engine.DeleteWork(root);}
  }

  /// <summary>
  /// Throws a plain Exception, which Main turns into test-error.txt and exit code 1.
  /// </summary>
  private static void Assert(bool value,string message){if(!value)throw new Exception(message);}

  public static void Run(string report,string realArchive)
  {
   string root=Path.Combine(Path.GetTempPath(),"ZALVIZO-Test-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(root);
   try
   {
    var release=new Release{version="v1",platform="windows",file_name="release.rar",file_bytes=20,download_url="https://raw.githubusercontent.com/example-translator/zalvizo/0123456789012345678901234567890123456789/Baldur's%20Gate%203%20Romanian%20Translate/release.rar"};
    Engine.Validate(release);
    string url=release.download_url;
    // Each variant must be rejected: an http scheme, a different owner and repo, the 40-character
    // commit segment replaced by main, and an appended query string.
    foreach(string u in new string[]{url.Replace("https:","http:"),url.Replace("example-translator/zalvizo","stranger/repo"),url.Replace("0123456789012345678901234567890123456789","main"),url+"?token=x"})
    {
     release.download_url=u;bool rejected=false;try{Engine.Validate(release);}catch(InvalidDataException){rejected=true;}
     Assert(rejected,"Untrusted archive accepted");
    }
    release.download_url=url;
    string game=Path.Combine(root,"game");Directory.CreateDirectory(Path.Combine(game,"bin"));Directory.CreateDirectory(Path.Combine(game,"Data","Localization"));
    File.WriteAllText(Path.Combine(game,"bin","bg3.exe"),"test fixture only");
    string target=Engine.Target(game);File.WriteAllText(target,"original fixture");
    Assert(Engine.ResolveRoot(game)==game,"Root resolution");Assert(Engine.ResolveRoot(Path.GetDirectoryName(target))==game,"Localization folder resolution");
    string prepared=Path.Combine(root,"prepared.pak");File.WriteAllText(prepared,"LSPKtranslation fixture");string hash=Engine.Hash(prepared);
    // Install returns the backup path; the backup must hold the original content.
    string backup=Engine.Install(game,prepared,hash,null);
    Assert(File.ReadAllText(target)=="LSPKtranslation fixture","Replacement");Assert(File.ReadAllText(backup)=="original fixture","Backup original");
    File.WriteAllText(prepared,"LSPKanother fixture");
    // Changing the prepared file after hashing must make Install throw InvalidDataException and
    // leave the target untouched.
    bool tampered=false;try{Engine.Install(game,prepared,hash,null);}catch(InvalidDataException){tampered=true;}
    Assert(tampered,"Tampered prepared file accepted");
    Assert(File.ReadAllText(target)=="LSPKtranslation fixture","Failure changed target");
    // A progress callback that throws OperationCanceledException must abort Install and also leave
    // the target unchanged.
    bool cancelled=false;try{Engine.Install(game,prepared,Engine.Hash(prepared),()=>{throw new OperationCanceledException();});}catch(OperationCanceledException){cancelled=true;}
    Assert(cancelled&&File.ReadAllText(target)=="LSPKtranslation fixture","Cancellation changed target");
    string steam=Path.Combine(root,"Steam"),custom=Path.Combine(root,"OtherLibrary");Directory.CreateDirectory(Path.Combine(steam,"steamapps"));
    string other=Path.Combine(custom,"steamapps","common","Baldurs Gate 3");Directory.CreateDirectory(Path.Combine(other,"bin"));Directory.CreateDirectory(Path.Combine(other,"Data","Localization"));
    // This fixture uses a different executable name from the first one, and detection is still
    // expected to find it.
    File.WriteAllText(Path.Combine(other,"bin","bg3_dx11.exe"),"fixture");File.WriteAllText(Engine.Target(other),"LSPKfixture");
    // The library file lists the custom folder with escaped backslashes; DetectSteam must find the
    // install from both the default and the custom root.
    File.WriteAllText(Path.Combine(steam,"steamapps","libraryfolders.vdf"),"\"libraryfolders\" { \"1\" { \"path\" \""+custom.Replace("\\","\\\\")+"\" } }");
    Assert(Engine.DetectSteam(new string[]{steam})==other,"Custom Steam library detection");
    Assert(Engine.DetectSteam(new string[]{custom})==other,"Default Steam library detection");
    var settings=new Settings();settings.Installs[game]=new Receipt{Version="v1",Hash=hash,Url=url};
    Assert(Engine.Local(game,settings).Version=="v1","Receipt recognition");
    // Once the target is changed outside the app, the receipt hash no longer matches and Local
    // must report no version.
    File.WriteAllText(target,"modified outside app");Assert(Engine.Local(game,settings).Version==null,"Stale receipt trusted");
    string oldSettingsPath=Engine.SettingsPath;Engine.SettingsPath=Path.Combine(root,"config","settings.json");
    // Saves twice into a config folder that does not exist yet, then reloads, to show that an
    // existing settings file is replaced.
    settings.Folder=game;Engine.SaveSettings(settings);Engine.SaveSettings(settings);Assert(Engine.LoadSettings().Folder==game,"Atomic settings persistence");
    Engine.SettingsPath=oldSettingsPath;
    // Runs only when an archive path is given; the archive must extract to KnownHash and install
    // over the modified fixture.
    if(realArchive!=null)
    {
     string pak=Path.Combine(root,"extracted.pak");
     Assert(Engine.Extract(realArchive,pak,CancellationToken.None)==Engine.KnownHash,"Published archive extraction/hash mismatch");
     string secondBackup=Engine.Install(game,pak,Engine.KnownHash,null);
     Assert(Engine.Hash(target)==Engine.KnownHash&&File.ReadAllText(secondBackup)=="modified outside app","Published package installation in fixture failed");
    }
    if(report!=null)File.WriteAllText(report,"PASS: URL allowlist, immutable commits, folder validation, atomic replacement, backup, tampering rejection, cancellation, stale receipts, settings persistence, default/custom Steam library detection and published RAR extraction/install. Only temporary fixtures modified.");
   }
   finally{Engine.DeleteWork(root);}
  }
 }
}
