/*
 * Supplies the updater's shared look: a fixed colour palette, an embedded display font, embedded
 * images and drawing helpers for text, images, notched buttons and dividers. The static
 * constructor loads the font and images once, on first use of any Theme member, so every helper
 * below can rely on them. Button geometry and ornaments are drawn in a 400x84 design space and
 * scaled to the target rectangle. BrandMark and Wordmark are small controls that paint with these
 * helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;

namespace ZALVIZO
{
 public static class Theme
 {
  /// <summary>
  /// Global multiplier read at draw time for pen widths in DrawWebsiteButton and Divider.
  /// </summary>
  public static float UiScale=1.0f;
  public static readonly Color Background=Color.FromArgb(11,12,15),Panel=Color.FromArgb(17,18,21),
   Gold=Color.FromArgb(215,188,138),Text=Color.FromArgb(244,236,217),Muted=Color.FromArgb(169,170,169),Line=Color.FromArgb(56,51,44);
  /// <summary>
  /// Memory fonts stay valid only while fontData stays allocated, so that buffer is kept in a
  /// static field.
  /// </summary>
  private static readonly PrivateFontCollection fonts=new PrivateFontCollection();
  [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr data,uint size,IntPtr reserved,ref uint count);
  private static IntPtr fontData;
  public static readonly Image Brand,Outline,Filled;

  /// <summary>
  /// Copies the font resource into unmanaged memory and registers it twice: once with the GDI+
  /// collection used by Display, and once process-wide through AddFontMemResourceEx so GDI text can
  /// use it too.
  /// </summary>
  static Theme(){Assembly a=Assembly.GetExecutingAssembly();byte[] data;using(Stream s=a.GetManifestResourceStream("theme.font"))using(MemoryStream m=new MemoryStream()){s.CopyTo(m);data=m.ToArray();}fontData=Marshal.AllocCoTaskMem(data.Length);Marshal.Copy(data,0,fontData,data.Length);fonts.AddMemoryFont(fontData,data.Length);uint count=0;AddFontMemResourceEx(fontData,(uint)data.Length,IntPtr.Zero,ref count);
   Brand=Load("theme.brand");Outline=Load("theme.outline");Filled=Load("theme.filled");}
  /// <summary>
  /// Image.FromStream needs its stream to stay open, so the image is copied into a standalone
  /// Bitmap before the stream is disposed.
  /// </summary>
  private static Image Load(string name){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using(Image source=Image.FromStream(s))return new Bitmap(source);}
  /// <summary>
  /// Size is in pixels rather than points, so the result does not vary with screen DPI.
  /// </summary>
  public static Font Display(float pixels){return new Font(fonts.Families[0],pixels,FontStyle.Regular,GraphicsUnit.Pixel);}
  public static void SmoothText(Graphics g){g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;g.TextContrast=4;}
  /// <summary>
  /// Draws one line of text, centred vertically, and trims it with an ellipsis when it is too wide.
  /// </summary>
  public static void DrawText(Graphics g,string text,Font font,Rectangle bounds,Color color,StringAlignment alignment)
  {
   SmoothText(g);using(SolidBrush brush=new SolidBrush(color))using(StringFormat format=new StringFormat{Alignment=alignment,LineAlignment=StringAlignment.Center,FormatFlags=StringFormatFlags.NoWrap,Trimming=StringTrimming.EllipsisCharacter})
    g.DrawString(text,font,brush,bounds,format);
  }
  /// <summary>
  /// Loads the icon size closest to size and clones it, so the result outlives the disposed stream
  /// and source.
  /// </summary>
  public static Icon AppIcon(int size){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("theme.app-icon"))using(Icon source=new Icon(s,size,size))return (Icon)source.Clone();}
  /// <summary>
  /// Interpolates each channel linearly and drops alpha; for example, black to white at t=.5 gives
  /// 127 per channel because of truncation. A t outside 0..1 can push a channel past 0..255, and
  /// FromArgb then throws.
  /// </summary>
  public static Color Blend(Color a,Color b,float t){return Color.FromArgb((int)(a.R+(b.R-a.R)*t),(int)(a.G+(b.G-a.G)*t),(int)(a.B+(b.B-a.B)*t));}
  /// <summary>
  /// Builds the outline in a 400x84 design box, with notches at x=200 on the top and bottom edges
  /// and curved side corners, and then scales it onto r. For r=(10,10,200,42), the design point
  /// (384,8) maps to (202,14). The caller disposes the path.
  /// </summary>
  public static GraphicsPath ButtonShape(Rectangle r)
  {
   GraphicsPath p=new GraphicsPath();
   p.AddLines(new PointF[]{new PointF(16,8),new PointF(191,8),new PointF(200,2),new PointF(209,8),new PointF(384,8)});
   p.AddBezier(384,8,386.667f,14,391,18,397,20);
   p.AddLine(397,20,397,64);
   p.AddBezier(397,64,391,66,386.667f,70,384,76);
   p.AddLines(new PointF[]{new PointF(384,76),new PointF(209,76),new PointF(200,82),new PointF(191,76),new PointF(16,76)});
   p.AddBezier(16,76,13.333f,70,9,66,3,64);p.AddLine(3,64,3,20);p.AddBezier(3,20,9,18,13.333f,14,16,8);p.CloseFigure();
   using(Matrix m=new Matrix((float)r.Width/400,0,0,(float)r.Height/84,r.X,r.Y))p.Transform(m);
   return p;
  }
  public static void DrawWebsiteButton(Graphics g,Rectangle r,GraphicsPath shape,float hover,bool enabled)
  {
   // Disabled buttons draw their outline ornaments at 45% opacity; for example, at hover 0 the
   // alpha is 114.
   float m=enabled?1:.45f;
   // Outline alpha falls as hover rises (hover .5 gives 127), so the resting ornaments fade while
   // the filled hover style fades in. Hover must stay within 0..1 or the alpha goes out of range.
   using(LinearGradientBrush border=new LinearGradientBrush(r,Color.FromArgb((int)(255*m*(1-hover)),243,229,212),Color.FromArgb((int)(255*m*(1-hover)),184,153,107),90))
   using(Pen pen=new Pen(border,1.2f*UiScale))g.DrawPath(pen,shape);
   // Side diamonds and ticks are given in design units, so the Graphics is scaled like ButtonShape
   // and restored afterwards.
   GraphicsState state=g.Save();g.TranslateTransform(r.X,r.Y);g.ScaleTransform(r.Width/400f,r.Height/84f);
   using(SolidBrush gold=new SolidBrush(Color.FromArgb((int)(255*m*(1-hover)),215,196,165)))
   {
    g.FillPolygon(gold,new PointF[]{new PointF(0,42),new PointF(9,36),new PointF(29,42),new PointF(9,48)});
    g.FillPolygon(gold,new PointF[]{new PointF(400,42),new PointF(391,36),new PointF(371,42),new PointF(391,48)});
   }
   // A width of 400/r.Width undoes the horizontal scale, which keeps the ticks about one device
   // pixel wide.
   using(Pen tick=new Pen(Color.FromArgb((int)(255*m*(1-hover)),188,160,122),400f/r.Width))
   {
    g.DrawLines(tick,new PointF[]{new PointF(196,8),new PointF(200,11),new PointF(204,8)});
    g.DrawLines(tick,new PointF[]{new PointF(196,76),new PointF(200,73),new PointF(204,76)});
   }
   g.Restore(state);
   if(hover>0)
   {
    using(LinearGradientBrush fill=new LinearGradientBrush(r,Color.FromArgb((int)(255*hover),238,228,204),Color.FromArgb((int)(255*hover),216,203,174),90))g.FillPath(fill,shape);
    state=g.Save();g.TranslateTransform(r.X,r.Y);g.ScaleTransform(r.Width/400f,r.Height/84f);
    using(SolidBrush thorn=new SolidBrush(Color.FromArgb((int)(255*hover),23,21,19)))
    {
     g.FillPolygon(thorn,new PointF[]{new PointF(195,10),new PointF(200,6),new PointF(205,10),new PointF(200,15)});
     g.FillPolygon(thorn,new PointF[]{new PointF(195,74),new PointF(200,79),new PointF(205,74),new PointF(200,69)});
    }
    g.Restore(state);
   }
  }
  public static void DrawImage(Graphics g,Image image,Rectangle rect,float opacity)
  {
   // Matrix33 scales alpha, so opacity 0.5 draws the image half transparent.
   using(ImageAttributes attr=new ImageAttributes()){ColorMatrix matrix=new ColorMatrix();matrix.Matrix33=opacity;attr.SetColorMatrix(matrix);g.DrawImage(image,rect,0,0,image.Width,image.Height,GraphicsUnit.Pixel,attr);}
  }
  public static void Divider(Graphics g,float x,float y,float width)
  {
   // The line sits half a scaled pixel below y; u scales the size of the diamond.
   float center=x+width/2,u=UiScale,ry=y+.5f*u;
   using(LinearGradientBrush gold=new LinearGradientBrush(new PointF(x,y),new PointF(x+width,y),Color.FromArgb(183,143,109),Color.FromArgb(183,143,109)))
   using(GraphicsPath diamond=new GraphicsPath())
   {
    // Gold is darker at both ends and lighter in the centre.
    gold.InterpolationColors=new ColorBlend{Colors=new[]{Color.FromArgb(183,143,109),Color.FromArgb(221,201,167),Color.FromArgb(183,143,109)},Positions=new[]{0,.5f,1}};
    diamond.AddLines(new[]{new PointF(x,ry),new PointF(center-5*u,ry),new PointF(center,ry+4*u),new PointF(center+3*u,ry+u)});
    // StartFigure keeps the two strokes separate, so they form a broken diamond at the centre.
    diamond.StartFigure();diamond.AddLines(new[]{new PointF(center-3*u,ry-u),new PointF(center,ry-4*u),new PointF(center+5*u,ry),new PointF(x+width,ry)});
    using(Pen p=new Pen(gold,u)){p.LineJoin=LineJoin.Round;p.EndCap=p.StartCap=LineCap.Round;g.DrawPath(p,diamond);}
   }
  }
 }

 public class BrandMark:Control
 {
  public BrandMark(){DoubleBuffered=true;AccessibleName="Sigla ZALVIZO";}
  /// <summary>
  /// Stretches the brand image over the whole client area.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;e.Graphics.DrawImage(Theme.Brand,ClientRectangle);}
 }
 public class Wordmark:Control
 {
  /// <summary>
  /// 29.33 px is the baseline font size; OnPaint derives its scale from the current size.
  /// </summary>
  public Wordmark(){DoubleBuffered=true;AccessibleName="ZALVIZO | UPDATER";Font=Theme.Display(29.33f);}
  protected override void OnPaint(PaintEventArgs e)
  {
   Theme.SmoothText(e.Graphics);
   // Typographic format removes padding, so the second segment drawn at the measured width sits
   // flush against the first.
   using(StringFormat format=(StringFormat)StringFormat.GenericTypographic.Clone())
   using(SolidBrush white=new SolidBrush(Theme.Text)) using(SolidBrush gold=new SolidBrush(Theme.Gold))
   {
    float y=(Height-Font.GetHeight(e.Graphics))/2;
    // Every offset scales with the font; at 44 px the scale is 1.5, so the divider is at x=180 and
    // the last word starts at x=201.
    float scale=Font.Size/29.33f;
    float bg3=e.Graphics.MeasureString("BG3",Font,int.MaxValue,format).Width;
    e.Graphics.DrawString("BG3",Font,white,new PointF(0,y),format);
    e.Graphics.DrawString(".RO",Font,gold,new PointF(bg3,y),format);
    float divider=120*scale;
    using(Pen p=new Pen(Color.FromArgb(221,201,167),Math.Max(1,scale)))e.Graphics.DrawLine(p,divider,Height/2f-10*scale,divider,Height/2f+10*scale);
    e.Graphics.DrawString("UPDATER",Font,gold,new PointF(divider+14*scale,y),format);
   }
  }
 }
}
