/*
 * Builds a borderless, rounded updater window that shows the installed and the published
 * translation versions and installs the published one into a chosen game folder. Controls are
 * placed at fixed design coordinates for a 680×472 window. RememberLayout records them once, and
 * ApplyDpi rescales them from those records whenever the DPI changes. Check and ApplyUpdate share
 * the busy, applying and cancellation state through SetBusy, which switches the buttons and
 * disposes the token source when an operation ends. Both hand the real work to Engine: Local and
 * Latest for the check, then Download, Extract and Install, after which the receipt is saved to
 * settings.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ZALVIZO
{
    public class MainWindow : Form
    {
        /// <summary>
        /// Every control bound and the window size are written for this width and height, then
        /// multiplied by the current scale.
        /// </summary>
        public const int DesignWidth = 680;
        public const int DesignHeight = 472;
        /// <summary>
        /// Holds one entry per control, recorded at design scale by RememberLayout. ApplyDpi always
        /// starts from these values, so repeated DPI changes never compound rounding.
        /// </summary>
        private readonly System.Collections.Generic.List<DesignItem> designLayout = new System.Collections.Generic.List<DesignItem>();
        /// <summary>
        /// Stays false until the constructor has applied the first scale, so DPI messages that
        /// arrive earlier go to the base handler.
        /// </summary>
        private bool layoutReady;
        /// <summary>
        /// Set while ApplyDpi runs. ApplyDpi and the DPI message handler both return early while it
        /// is set.
        /// </summary>
        private bool scaling;
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hwnd,int msg,int w,IntPtr l);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int left,int top,int right,int bottom,int ellipseWidth,int ellipseHeight);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr value);
        [DllImport("user32.dll")] private static extern int SetWindowRgn(IntPtr window,IntPtr region,bool redraw);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
        [DllImport("user32.dll")] private static extern int GetWindowRgn(IntPtr window,IntPtr region);
        [DllImport("gdi32.dll")] private static extern bool PtInRegion(IntPtr region,int x,int y);
        /// <summary>
        /// These icons belong to the window. They are disposed when replaced and in Dispose.
        /// </summary>
        private Icon smallWindowIcon;
        private Icon largeWindowIcon;
        /// <summary>
        /// When this is set to a file path before the window is shown, a check and a full update
        /// run on Shown. A PASS or FAIL line is then written to that path, and the window closes.
        /// </summary>
        public string TestReport;
        private readonly Color muted=Theme.Muted;
        private Label localVersion;
        private Label remoteVersion;
        private Label pathLabel;
        private Label status;
        private Label subtitle;
        private LinkLabel remoteDetail;
        private SoftButton choose;
        private SoftButton check;
        private SoftButton update;
        private ThinProgress progress;
        private Settings settings;
        private Receipt installed;
        private Release latest;
        private string root;
        /// <summary>
        /// busy covers any running check or update. applying is set only once installing has begun.
        /// SetBusy(false) clears both.
        /// </summary>
        private bool busy;
        private bool applying;
        /// <summary>
        /// A new source is created for each operation and disposed by SetBusy(false), so it is null
        /// between operations.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellation;

        /// <summary>
        /// When capture is a file path, the window saves a rounded PNG of itself after the first
        /// check and then closes.
        /// </summary>
        public MainWindow(string capture)
        {
            Text = "ZALVIZO Updater"; Name = "ZALVIZO-Updater"; largeWindowIcon = Theme.AppIcon(64); Icon = largeWindowIcon;
            // Scaling is done by ApplyDpi, so automatic form scaling is turned off.
            Size=new Size(DesignWidth,DesignHeight); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.None;
            BackColor=Theme.Background; ForeColor=Theme.Text; Font=new Font("Segoe UI",12.67f,FontStyle.Regular,GraphicsUnit.Pixel); AutoScaleMode=AutoScaleMode.None; DoubleBuffered=true;

            var mark=new BrandMark{Bounds=new Rectangle(176,10,32,32)}; Controls.Add(mark);
            var word=new Wordmark{Bounds=new Rectangle(220,7,360,40)};
            // Releasing capture and sending this message hands the left-button press to the system
            // as a title-bar press, so the borderless window can be dragged by the wordmark.
            Controls.Add(word); word.MouseDown+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,2,IntPtr.Zero);}};
            var minimize=ButtonAt(this,"−",594,12,28,28,false,delegate {WindowState=FormWindowState.Minimized;});
            minimize.WindowSymbol="minimize"; minimize.AccessibleName="Minimizează";
            var close=ButtonAt(this,"×",630,12,28,28,false,delegate {Close();});
            close.WindowSymbol="close"; close.AccessibleName="Închide";
            // Sizes here are given in points; LabelAt converts them to pixels.
            LabelAt(this,"Traducerea în română",24,68,500,40,24f,FontStyle.Bold,ForeColor);
            subtitle=LabelAt(this,"Baldur’s Gate 3 · Early Access · Progres traducere: …",24,110,500,22,9.5f,FontStyle.Regular,muted);
            SourceLink("Website ↗", "https://translation-site.example/", 542, 76);
            SourceLink("Nexus Mods ↗", "https://www.nexusmods.com/baldursgate3/mods/24379", 542, 106);
            var left=MakeCard(24,146,310,92); var right=MakeCard(346,146,310,92);
            LabelAt(left,"VERSIUNEA INSTALATĂ",16,10,278,18,8f,FontStyle.Regular,muted); localVersion=LabelAt(left,"Alege folderul jocului",16,32,278,30,17f,FontStyle.Bold,ForeColor); LabelAt(left,"Verificată din fișierul English.pak",16,65,278,16,8f,FontStyle.Regular,muted);
            // The detail link starts with an empty link area, so nothing is clickable until a
            // successful check adds a link over its last words.
            LabelAt(right,"VERSIUNEA DISPONIBILĂ",16,10,278,18,8f,FontStyle.Regular,muted); remoteVersion=LabelAt(right,"Se verifică…",16,32,278,30,17f,FontStyle.Bold,Theme.Gold); remoteDetail=new SmoothLinkLabel{Text="Sursa oficială ZALVIZO",Bounds=new Rectangle(16,65,278,16),Font=new Font("Segoe UI",10.67f,FontStyle.Regular,GraphicsUnit.Pixel),BackColor=Theme.Panel,ForeColor=muted,LinkColor=muted,VisitedLinkColor=muted,ActiveLinkColor=Theme.Gold,LinkBehavior=LinkBehavior.NeverUnderline,LinkArea=new LinkArea(0,0),AccessibleName="Detaliile versiunii și Ce este nou?",TabStop=false}; remoteDetail.LinkClicked+=delegate{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://translation-site.example/#actualizari"){UseShellExecute=true});}catch{MessageBox.Show(this,"Nu am putut deschide browserul. Adresa este: https://translation-site.example/#actualizari","ZALVIZO",MessageBoxButtons.OK,MessageBoxIcon.Information);}}; remoteDetail.MouseMove+=delegate{remoteDetail.LinkColor=Theme.Gold;}; remoteDetail.MouseLeave+=delegate{remoteDetail.LinkColor=muted;}; right.Controls.Add(remoteDetail);
            var path=MakeCard(24,250,632,64); LabelAt(path,"Folderul jocului",15,14,458,16,8f,FontStyle.Regular,muted); pathLabel=LabelAt(path,"Selectează folderul Baldurs Gate 3",15,34,458,16,8.5f,FontStyle.Regular,muted); pathLabel.AutoEllipsis=true; choose=ButtonAt(path,"Alege folderul",509,15,108,34,false,Choose);
            progress=new ThinProgress{Bounds=new Rectangle(24,324,632,30)}; Controls.Add(progress);
            status=LabelAt(this,"Se caută versiunea disponibilă…",24,362,632,30,9.5f,FontStyle.Regular,ForeColor); status.AccessibleRole=AccessibleRole.StaticText;
            check=ButtonAt(this,"Verifică din nou",24,410,154,36,false,async delegate{await Check();});
            // The button stays disabled until a check has found a release while a folder is set.
            update=ButtonAt(this,"Actualizează",380,398,276,58,true,async delegate{await ApplyUpdate();}); update.Font=Theme.Display(21); update.Enabled=false;
            // The saved folder is resolved again. If resolving throws or nothing was saved,
            // Engine.Detect supplies the folder, which may still be null.
            settings=Engine.LoadSettings(); root=settings.Folder;
            try{if(!String.IsNullOrEmpty(root))root=Engine.ResolveRoot(root);}catch{root=null;}
            if(root==null)root=Engine.Detect();
            // Only recorded controls get rescaled, so this must run after every control has been
            // added and before ApplyDpi.
            ShowPath(); RememberLayout(this);
            // Reading Handle creates the window handle, which runs OnHandleCreated before the
            // first scaling. Where GetDpiForWindow is missing, the DPI of a Graphics object is
            // used instead; 144 DPI gives a scale of 1.5.
            float dpiScale; try{dpiScale=GetDpiForWindow(Handle)/96f;}catch(EntryPointNotFoundException){using(var graphics=CreateGraphics()) dpiScale=graphics.DpiX/96f;}
            ApplyDpi(dpiScale); layoutReady=true;
            // The first check starts only once the window is visible.
            Shown+=async delegate { await Check();
                if(TestReport!=null)
                {
                    await ApplyUpdate();
                    // The self-test passes only if the installed receipt matches the release, the
                    // target file's hash equals the receipt hash, and exactly one backup exists in
                    // ZALVIZO-Backups.
                    bool ok=Engine.Current(installed,latest)&&Engine.Hash(Engine.Target(root))==installed.Hash&&Directory.GetFiles(Path.Combine(root,"Data","Localization","ZALVIZO-Backups")).Length==1;
                    File.WriteAllText(TestReport,(ok?"PASS":"FAIL")+": real feed + download + RAR extraction + complete UI update pipeline in temporary game fixture. "+status.Text);
                }
                if(capture!=null)
                {
                    // The form is drawn at its current scaled size, and SaveRoundedCapture then
                    // makes the corners transparent.
                    using(var rendered=new Bitmap(Width,Height)){DrawToBitmap(rendered,ClientRectangle);SaveRoundedCapture(rendered,capture);}
                }
                if(capture!=null||TestReport!=null) Close(); };
            // While busy the window never closes. During a check or download the user may cancel.
            // Once installing has begun, the close is simply refused. The operation may end while
            // the question is open, and its token source is then gone.
            FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){e.Cancel=true; if(!applying && MessageBox.Show(this,"Anulezi operația în curs?","ZALVIZO",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes&&cancellation!=null)cancellation.Cancel();}};
        }
        /// <summary>
        /// Icons are rebuilt at 16 and 32 pixels times the UI scale, for example 20 and 40 at scale
        /// 1.25, and are sent as the small and large window icons. The previous icons are disposed
        /// only after the new ones are in place.
        /// </summary>
        private void ApplyWindowIcons()
        {
            var previousSmall=smallWindowIcon; var previousLarge=largeWindowIcon;
            smallWindowIcon=Theme.AppIcon((int)(16*Theme.UiScale)); largeWindowIcon=Theme.AppIcon((int)(32*Theme.UiScale));
            Icon=largeWindowIcon; SendMessage(Handle,0x80,0,smallWindowIcon.Handle); SendMessage(Handle,0x80,1,largeWindowIcon.Handle);
            if(previousSmall!=null) previousSmall.Dispose();
            if(previousLarge!=null) previousLarge.Dispose();
        }
        protected override void Dispose(bool disposing)
        {
            // The icons are disposed only after the base form has released the window.
            base.Dispose(disposing);
            if(disposing && smallWindowIcon!=null) smallWindowIcon.Dispose();
            if(disposing && largeWindowIcon!=null) largeWindowIcon.Dispose();
        }
        /// <summary>
        /// The render is painted through a rounded path onto a transparent ARGB bitmap, so the
        /// corners come out transparent in the PNG. The radius follows the render width: an
        /// 850-pixel render gives 20*850/680 = 25.
        /// </summary>
        private void SaveRoundedCapture(Bitmap rendered,string file)
        {
            using(var masked=new Bitmap(rendered.Width,rendered.Height,System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using(var graphics=Graphics.FromImage(masked))
            using(var surface=new TextureBrush(rendered))
            using(var path=SoftButton.Round(new Rectangle(0,0,rendered.Width-1,rendered.Height-1),(int)(20*rendered.Width/(float)DesignWidth)))
            { graphics.Clear(Color.Transparent); graphics.SmoothingMode=SmoothingMode.AntiAlias; graphics.FillPath(surface,path); masked.Save(file,System.Drawing.Imaging.ImageFormat.Png); }
        }
        /// <summary>
        /// Reports whether the window has a native region that excludes all four corner pixels but
        /// contains the centre. With no region set, it returns false.
        /// </summary>
        public bool NativeCornersClipped()
        {
            // This 1×1 region only receives the copy of the window region that GetWindowRgn makes;
            // it is deleted in the finally block.
            IntPtr region=CreateRoundRectRgn(0,0,1,1,1,1);
            try { return GetWindowRgn(Handle,region)>0 && !PtInRegion(region,0,0) && !PtInRegion(region,Width-1,0) && !PtInRegion(region,0,Height-1) && !PtInRegion(region,Width-1,Height-1) && PtInRegion(region,Width/2,Height/2); }
            finally { DeleteObject(region); }
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyWindowIcons(); RoundWindow(); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); RoundWindow(); }
        /// <summary>
        /// Rounds the window twice: once through the managed Region with a 20*scale radius, and
        /// once through a native window region.
        /// </summary>
        private void RoundWindow()
        {
            // Client sizes under 40 pixels are left unrounded.
            if(ClientSize.Width<40||ClientSize.Height<40)return;
            var scale=ClientSize.Width/(float)DesignWidth;
            // The new managed region replaces the old one before the old one is disposed.
            using(var path=SoftButton.Round(new Rectangle(0,0,Width,Height),(int)(20*scale))){Region old=Region;Region=new Region(path);if(old!=null)old.Dispose();}
            if(IsHandleCreated)
            {
                // CreateRoundRectRgn takes the corner ellipse's diameter and excludes the right
                // and bottom edges. That is why it gets 40*scale for a 20*scale radius, and
                // Width+1 and Height+1.
                int nativeRadius=(int)Math.Round(40*scale);IntPtr nativeRegion=CreateRoundRectRgn(0,0,Width+1,Height+1,nativeRadius,nativeRadius);
                // On success SetWindowRgn takes ownership of the region, so it is deleted here
                // only when the call fails.
                if(nativeRegion!=IntPtr.Zero && SetWindowRgn(Handle,nativeRegion,true)==0)DeleteObject(nativeRegion);
                try
                {
                    // The system's own non-client rendering, corner rounding and border are turned
                    // off, as the window draws its own. Older systems without dwmapi or these entry
                    // points skip this styling.
                    int nonClientRenderingDisabled=1; DwmSetWindowAttribute(Handle,2,ref nonClientRenderingDisabled,sizeof(int));
                    int doNotRound=1; DwmSetWindowAttribute(Handle,33,ref doNotRound,sizeof(int));
                    int noBorderColor=-2; DwmSetWindowAttribute(Handle,34,ref noBorderColor,sizeof(int));
                }
                catch(DllNotFoundException){}
                catch(EntryPointNotFoundException){}
            }
        }
        /// <summary>
        /// Every resize rounds the window again for the new size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); RoundWindow(); }
        /// <summary>
        /// The divider and border are scaled from the design width. At scale 1.5, for example, the
        /// divider starts at (36,84) and runs 948 pixels.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            float scale=ClientSize.Width/(float)DesignWidth;
            Theme.Divider(e.Graphics,24*scale,56*scale,632*scale);
            using(var border=new Pen(Theme.Line))
            using(var path=SoftButton.Round(new Rectangle(0,0,ClientSize.Width-1,ClientSize.Height-1),(int)(20*scale))) e.Graphics.DrawPath(border,path);
        }
        /// <summary>
        /// The URL opens through the shell. If that throws, the address is shown in a message box
        /// instead. Hovering changes the link colour.
        /// </summary>
        private void SourceLink(string text,string url,int x,int y)
        {
            var link=new SmoothLinkLabel{Text=text,Bounds=new Rectangle(x,y,114,22),TextAlign=ContentAlignment.MiddleRight,BackColor=Theme.Background,LinkColor=Theme.Gold,ActiveLinkColor=Theme.Text,VisitedLinkColor=Theme.Gold,LinkBehavior=LinkBehavior.NeverUnderline,Font=new Font("Segoe UI",12.67f,FontStyle.Regular,GraphicsUnit.Pixel),AccessibleName=text,TabStop=false};
            link.LinkClicked+=delegate{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}catch{MessageBox.Show(this,"Nu am putut deschide browserul. Adresa este: "+url,"ZALVIZO",MessageBoxButtons.OK,MessageBoxIcon.Information);}};
            link.MouseEnter+=delegate{link.LinkColor=Theme.Text;}; link.MouseLeave+=delegate{link.LinkColor=Theme.Gold;}; Controls.Add(link);
        }
        private Card MakeCard(int x,int y,int w,int h){var card=new Card{Bounds=new Rectangle(x,y,w,h)};Controls.Add(card);return card;}
        /// <summary>
        /// Walks the whole control tree depth-first and records every control's bounds and font as
        /// it is at that moment, that is, at design scale.
        /// </summary>
        private void RememberLayout(Control parent)
        {
            foreach(Control child in parent.Controls)
            {
                designLayout.Add(new DesignItem{Control=child,Bounds=child.Bounds,Family=child.Font.FontFamily,FontSize=child.Font.Size,Style=child.Font.Style});
                RememberLayout(child);
            }
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct DpiRectangle { public int Left; public int Top; public int Right; public int Bottom; }
        /// <summary>
        /// Rescales every recorded control from its design bounds and font. Scales outside 0.75–5
        /// are ignored. Theme.UiScale is set first so that icons and theme drawing pick up the new
        /// scale.
        /// </summary>
        private void ApplyDpi(float scale)
        {
            if(scale<0.75f||scale>5f||scaling)return;
            scaling=true; SuspendLayout();
            try
            {
                Theme.UiScale=scale;
                foreach(var item in designLayout)
                {
                    // For example, at scale 1.25 a control designed at (24,146,310,92) becomes
                    // (30,182,388,115), as Math.Round takes halves to the even number.
                    var b=item.Bounds; item.Control.Bounds=new Rectangle((int)Math.Round(b.X*scale),(int)Math.Round(b.Y*scale),(int)Math.Round(b.Width*scale),(int)Math.Round(b.Height*scale));
                    // Each font size is multiplied from the recorded design size, never from the
                    // current font.
                    item.Control.Font=new Font(item.Family,item.FontSize*scale,item.Style,GraphicsUnit.Pixel);
                }
                // At scale 1.25 the client area becomes 850×590.
                ClientSize=new Size((int)Math.Round(DesignWidth*scale),(int)Math.Round(DesignHeight*scale));
                RoundWindow();
                // Before a handle exists, OnHandleCreated builds the icons instead.
                if(IsHandleCreated)ApplyWindowIcons();
                Invalidate(true);
            }
            finally{ResumeLayout(false);scaling=false;}
        }
        /// <summary>
        /// The Tab key is swallowed here, so it never moves focus between controls.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if((keyData & Keys.KeyCode)==Keys.Tab)return true;
            return base.ProcessDialogKey(keyData);
        }
        protected override void WndProc(ref Message message)
        {
            // When no game folder is set and the cursor is over the update button, the "not
            // allowed" cursor is shown and the message is marked handled.
            if(message.Msg==0x0020 && update!=null && root==null && update.RectangleToScreen(update.ClientRectangle).Contains(Cursor.Position))
            {
                Cursor.Current=Cursors.No;message.Result=new IntPtr(1);return;
            }
            // Handles the DPI-change message only after the first layout and outside ApplyDpi.
            if(message.Msg==0x02E0 && layoutReady && !scaling)
            {
                // The low word of WParam carries the new DPI, so 120 gives a scale of 1.25.
                float scale=(message.WParam.ToInt64()&0xffff)/96f;
                var suggested=(DpiRectangle)Marshal.PtrToStructure(message.LParam,typeof(DpiRectangle));
                ApplyDpi(scale);
                // Only the position of the suggested rectangle is used. The size comes from the
                // ClientSize that ApplyDpi set.
                Location=new Point(suggested.Left,suggested.Top);
                message.Result=IntPtr.Zero;return;
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Converts points to pixels with the factor 96/72, so 9.5 becomes 12.67 pixels, matching
        /// the form font. Bold labels use Theme.Display. Mnemonics are off, so an ampersand in the
        /// text is shown as it is.
        /// </summary>
        private static Label LabelAt(Control parent,string text,int x,int y,int w,int h,float size,FontStyle style,Color color)
        { var label=new SmoothLabel{Text=text,Bounds=new Rectangle(x,y,w,h),Font=style==FontStyle.Bold?Theme.Display(size*96/72):new Font("Segoe UI",size*96/72,style,GraphicsUnit.Pixel),ForeColor=color,BackColor=Color.Transparent,UseMnemonic=false};parent.Controls.Add(label);return label;}
        private static SoftButton ButtonAt(Control parent,string text,int x,int y,int w,int h,bool primary,EventHandler action){var b=new SoftButton{Text=text,Bounds=new Rectangle(x,y,w,h),Primary=primary};b.Click+=action;parent.Controls.Add(b);return b;}
        /// <summary>
        /// Updates the path text, the button caption and the update cursor to show whether a folder
        /// is set.
        /// </summary>
        private void ShowPath(){pathLabel.Text=root==null?"Selectează folderul Baldurs Gate 3":Engine.DisplayPath(root);choose.Text=root==null?"Alege folderul":"Schimbă";update.Cursor=root==null?Cursors.No:Cursors.Hand;}
        /// <summary>
        /// The update button is enabled only when the window is idle, a folder is set and a release
        /// is known. Because SetBusy(false) disposes the token source, every caller creates
        /// cancellation before calling SetBusy(true).
        /// </summary>
        private void SetBusy(bool value){busy=value;choose.Enabled=check.Enabled=!value;update.Enabled=!value&&root!=null&&latest!=null;update.Cursor=root==null?Cursors.No:Cursors.Hand;if(!value){applying=false;cancellation.Dispose();cancellation=null;}}
        /// <summary>
        /// If ResolveRoot rejects the chosen folder, its exception message is shown and the
        /// previous folder is kept. Otherwise the folder is saved to settings and a new check
        /// follows.
        /// </summary>
        private async void Choose(object sender,EventArgs args)
        { using(var dialog=new FolderBrowserDialog{Description="Alege folderul Baldurs Gate 3 (conține bin și Data).",ShowNewFolderButton=false,SelectedPath=root??""}) if(dialog.ShowDialog(this)==DialogResult.OK) try { root=Engine.ResolveRoot(dialog.SelectedPath); settings.Folder=root; Engine.SaveSettings(settings); ShowPath(); await Check(); } catch(Exception e) { MessageBox.Show(this,e.Message,"Folderul jocului",MessageBoxButtons.OK,MessageBoxIcon.Information); } }
        /// <summary>
        /// Any failure, cancellation included, leaves the value null and shows "—". The value is
        /// formatted with the invariant culture, so 87.456 appears as "87.46%".
        /// </summary>
        private async System.Threading.Tasks.Task RefreshProjectProgress(System.Threading.CancellationToken token)
        { subtitle.Text="Baldur’s Gate 3 · Early Access · Progres traducere: …"; decimal? value=null; try{value=await Engine.TranslationProgress(token);}catch{} subtitle.Text="Baldur’s Gate 3 · Early Access · Progres traducere: "+(value.HasValue?value.Value.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+"%":"—"); }
        /// <summary>
        /// Returns at once if another operation is running. Otherwise it clears the earlier result,
        /// reads the local receipt, fetches the latest release and fills the labels. On
        /// cancellation or any error, latest is set back to null.
        /// </summary>
        private async System.Threading.Tasks.Task Check()
        {
            if(busy)return;
            cancellation=new System.Threading.CancellationTokenSource();
            // The progress refresh runs alongside the version check and shares its token.
            SetBusy(true); System.Threading.Tasks.Task projectProgress=RefreshProjectProgress(cancellation.Token);
            latest=null; progress.ShowPercentage=false; progress.Value=0; remoteVersion.Text="Se verifică…"; remoteDetail.Links.Clear(); remoteDetail.Text="Verific versiunea publicată…"; status.Text="Verific versiunea publicată pe ZALVIZO…";
            try
            {
                // Engine.Local runs on a pool thread. A receipt with an empty version is shown as
                // "Necunoscută".
                installed=await System.Threading.Tasks.Task.Run(delegate{return Engine.Local(root,settings);}); localVersion.Text=root==null?"Alege folderul jocului":(installed!=null&&!String.IsNullOrEmpty(installed.Version)?installed.Version:"Necunoscută");
                latest=await Engine.Latest(cancellation.Token);
                remoteVersion.Text=latest.version;
                DateTimeOffset published;
                // The date is shown in a fixed Windows time zone, and the size in binary
                // megabytes: 5,242,880 bytes shows as "5.0 MB". If the date does not parse, that
                // part is dropped.
                remoteDetail.Text=(DateTimeOffset.TryParse(latest.published_at,out published)?TimeZoneInfo.ConvertTime(published,TimeZoneInfo.FindSystemTimeZoneById("GTB Standard Time")).ToString("dd.MM.yyyy")+" · ":"")+(latest.file_bytes/1048576.0).ToString("0.0")+" MB · Ce este nou?";
                // Only the closing "Ce este nou?" words become the clickable link.
                remoteDetail.Links.Add(remoteDetail.Text.IndexOf("Ce este nou?",StringComparison.Ordinal),"Ce este nou?".Length);
                // The message depends, in order, on whether a folder is set, whether the install
                // is current, and whether an existing receipt has an empty version.
                status.Text=root==null?"Am găsit ultima versiune. Alege folderul jocului pentru actualizare.":(Engine.Current(installed,latest)?"Ești la zi. Ai instalată ultima versiune a traducerii.":(installed!=null&&String.IsNullOrEmpty(installed.Version)?"Versiunea existentă nu poate fi identificată. Poți instala versiunea disponibilă; fișierul actual va fi păstrat în backup.":"Este disponibilă o actualizare a traducerii."));
                update.Text=Engine.Current(installed,latest)?"Ești la zi":"Actualizează";
            }
            catch(OperationCanceledException){latest=null;remoteVersion.Text="—";status.Text="Verificarea a fost anulată sau a expirat. Poți încerca din nou.";}
            catch(Exception){latest=null;remoteVersion.Text="Indisponibilă";status.Text="Nu pot verifica versiunea. Verifică internetul și apasă «Verifică din nou».";}
            // The progress task is awaited before SetBusy(false), because SetBusy(false) disposes
            // the token source that the task is still using.
            await projectProgress;
            if(latest==null)remoteDetail.Text="Detalii indisponibile";
            SetBusy(false);
        }
        /// <summary>
        /// Runs only when the window is idle and a release and a folder are known. If the install
        /// is already current, it re-checks instead, and it refuses to run while the game is
        /// running. Everything happens in a fresh temporary folder that is deleted afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyUpdate()
        {
            if(busy||latest==null||root==null)return;
            if(Engine.Current(installed,latest)){await Check();return;}
            if(Engine.GameRunning()){status.Text="Închide Baldur’s Gate 3 înainte de actualizare.";return;}
            // Release and folder are copied into locals, so a later change to the fields does not
            // affect this update.
            var release=latest;var folder=root;string work=Path.Combine(Path.GetTempPath(),"ZALVIZO-Updater-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
            cancellation=new System.Threading.CancellationTokenSource(); SetBusy(true); progress.ShowPercentage=true; progress.Value=0; update.Text="Se actualizează…";
            try
            {
                status.Text="Descarc traducerea de pe GitHub…"; string archive=Path.Combine(work,"translation.archive"),pak=Path.Combine(work,"English.pak");
                // Download progress fills the bar only up to 88%. Extraction then moves it to 92%
                // and installation to 100%.
                await Engine.Download(release,archive,new Progress<int>(ShowDownloadProgress),cancellation.Token);
                status.Text="Verific și pregătesc English.pak…";string hash=await System.Threading.Tasks.Task.Run(delegate
                {
                    return Engine.Extract(archive,pak,cancellation.Token);
                });
                // Extract runs on a pool thread, so cancellation is checked again here before
                // the install begins.
                cancellation.Token.ThrowIfCancellationRequested();
                // The receipt records the hash that Extract returned, which the self-test later
                // compares against the installed file.
                progress.Value=92; var receipt=new Receipt{Version=release.version,Hash=hash,Url=release.download_url,Published=release.published_at};
                // From here on, closing the window is refused without asking.
                applying=true; status.Text="Instalez traducerea și păstrez copia de siguranță…";
                await System.Threading.Tasks.Task.Run(delegate
                {
                    // Install receives a callback that throws once cancellation has been
                    // requested.
                    Engine.Install(folder,pak,hash,delegate {cancellation.Token.ThrowIfCancellationRequested();});
                });
                // The receipt is saved only once Install has run, so a failed install keeps the
                // earlier receipt for this folder.
                settings.Installs[folder]=receipt;Engine.SaveSettings(settings);
                installed=receipt;localVersion.Text=receipt.Version;progress.Value=100;status.Text="Actualizare finalizată. Poți porni jocul.";
            }
            catch(OperationCanceledException)
            {
                status.Text="Operația a fost anulată. Traducerea instalată nu a fost înlocuită.";
            }
            catch(UnauthorizedAccessException)
            {
                status.Text="Nu am permisiune de scriere în folderul jocului. Închide aplicația și pornește-o ca administrator pentru actualizare.";
            }
            catch(Exception e) { status.Text="Actualizarea nu a reușit. "+e.Message; }
            finally{try{Engine.DeleteWork(work);}catch{} update.Text=Engine.Current(installed,latest)?"Ești la zi":"Actualizează";SetBusy(false);}
        }
        /// <summary>
        /// Maps 0–100 onto 0–88 with integer division and caps the result at 88: a report of 50
        /// shows as 44.
        /// </summary>
        private void ShowDownloadProgress(int v){progress.Value=Math.Min(88,v*88/100);}
        /// <summary>
        /// Stores the design-scale bounds and font parts of one control, so ApplyDpi can rebuild it
        /// at any scale.
        /// </summary>
        private class DesignItem
        {
            public Control Control;
            public Rectangle Bounds;
            public FontFamily Family;
            public float FontSize;
            public FontStyle Style;
        }
    }
}
