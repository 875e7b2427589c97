/*
 * Holds MPEG encoding parameters and supplies the WinForms pieces around them. EncodingDialog
 * edits a copy of an EncodingOptions and writes validated values back only when the user confirms.
 * DonationArrow animates itself on its own timer. Branding draws one disc logo at any size, packs
 * several sizes into PNG and ICO files, builds a donation context menu and writes a Windows
 * shortcut through late-bound COM.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Plain mutable parameter bag. The field initializers are the fallback for every value that
/// Defaults does not set.
/// </summary>
public sealed class EncodingOptions
{
    public int Width=352, Height=288, VideoRate=1800, MaximumRate=2500, AudioRate=224, SampleRate=44100, Channels=2, Gop=15;
    public string FrameRate="30000/1001", Aspect="4:3";
    /// <summary>
    /// Parses FrameRate as a fraction or as a whole number, always with invariant culture. For
    /// example, "30000/1001" gives about 29.97, and "25" has no slash so it gives 25/1. A malformed
    /// string throws from double.Parse.
    /// </summary>
    public double Fps { get { string[] p=FrameRate.Split('/'); return double.Parse(p[0],CultureInfo.InvariantCulture)/(p.Length==2?double.Parse(p[1],CultureInfo.InvariantCulture):1); } }
    /// <summary>
    /// A shallow copy is enough because every field is an int or an immutable string.
    /// </summary>
    public EncodingOptions Copy() { return (EncodingOptions)MemberwiseClone(); }
    /// <summary>
    /// Only size, frame rate, video bitrate and GOP depend on the arguments. For example, pal with
    /// "SVCD" gives 480x576 at "25" fps, 2040 kb/s and GOP 15. Not pal with any other format gives
    /// 352x240 at "30000/1001", 1800 kb/s and GOP 18.
    /// </summary>
    public static EncodingOptions Defaults(bool pal,string format) { return new EncodingOptions { Width=format=="SVCD"?480:352, Height=format=="SVCD"?(pal?576:480):(pal?288:240), FrameRate=pal?"25":"30000/1001", VideoRate=format=="SVCD"?2040:1800, Gop=pal?15:18 }; }
}

/// <summary>
/// Modal editor that returns its result in Options. On Use parameters it sets DialogResult to OK.
/// Cancel leaves the caller's object untouched because the dialog only ever edits a copy.
/// </summary>
internal sealed class EncodingDialog : Form
{
    public EncodingOptions Options;
    /// <summary>
    /// Keyed by the visible label text. Value must be called with exactly the same string that was
    /// passed to Add.
    /// </summary>
    private readonly Dictionary<string,NumericUpDown> numbers=new Dictionary<string,NumericUpDown>();
    private ComboBox fps=new ComboBox(), aspect=new ComboBox();
    /// <summary>
    /// The contrast flag switches to a larger bold font, black background and recursive restyling
    /// of every child control.
    /// </summary>
    public EncodingDialog(EncodingOptions options, bool contrast)
    {
        Options=options.Copy(); AutoScaleMode=AutoScaleMode.None; Text="Advanced XVCD / SVCD parameters"; Size=new Size(720,750); StartPosition=FormStartPosition.CenterParent;
        Font=new Font("Segoe UI",contrast?15F:11F,contrast?FontStyle.Bold:FontStyle.Regular); BackColor=contrast?Color.Black:Color.White; ForeColor=contrast?Color.White:Color.Black;
        Panel page=new Panel{Dock=DockStyle.Fill,AutoScroll=true}; Controls.Add(page);
        FlowLayoutPanel rows=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20)}; page.Controls.Add(rows);
        rows.Controls.Add(new Label{Text="Custom parameters may require a player that supports nonstandard discs. MPEG-1 / MPEG-2 follows your selected output format.",AutoSize=true,MaximumSize=new Size(620,0)});
        // Each starting value must lie inside its min..max range, or the NumericUpDown Value
        // setter throws. For example, a stored width of 2000 would fail against the 1920 maximum.
        Add(rows,"Picture width",options.Width,16,1920,2);Add(rows,"Picture height",options.Height,16,1080,2);
        Add(rows,"Video bitrate (kb/s)",options.VideoRate,200,15000,50);Add(rows,"Maximum fitting bitrate (kb/s)",options.MaximumRate,200,15000,50);
        Add(rows,"Audio bitrate (kb/s)",options.AudioRate,64,384,32);Add(rows,"Audio channels",options.Channels,1,2,1);Add(rows,"GOP length (frames)",options.Gop,1,60,1);
        // SelectedItem matches by equality against these strings, so a stored value is shown only
        // when it is one of the listed items.
        fps.Items.AddRange(new object[]{"24000/1001","24","25","30000/1001","30","50","60000/1001","60"});fps.SelectedItem=options.FrameRate;fps.DropDownStyle=ComboBoxStyle.DropDownList;
        aspect.Items.AddRange(new object[]{"4:3","16:9"});aspect.SelectedItem=options.Aspect;aspect.DropDownStyle=ComboBoxStyle.DropDownList;
        ComboBox sample=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};sample.Items.AddRange(new object[]{"32000","44100","48000"});sample.SelectedItem=options.SampleRate.ToString();
        Row(rows,"Frame rate",fps);Row(rows,"Display aspect",aspect);Row(rows,"Audio sample rate (Hz)",sample);
        FlowLayoutPanel buttons=new FlowLayoutPanel{AutoSize=true};rows.Controls.Add(buttons);Button use=new Button{Text="Use parameters",AutoSize=true};buttons.Controls.Add(use);Button cancel=new Button{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};buttons.Controls.Add(cancel);CancelButton=cancel;
        // Validates before anything is copied, so a rejected click leaves Options unchanged. The
        // audio check is needed because the 32 kb/s step from 64 reaches 96 and 128, while 80 or
        // 112 can only be typed in.
        use.Click+=delegate{ if(Value("Picture width")%2!=0||Value("Picture height")%2!=0){MessageBox.Show("Picture width and height must be even numbers.");return;} int audio=Value("Audio bitrate (kb/s)"); if(!new[]{64,80,96,112,128,160,192,224,256,320,384}.Contains(audio)){MessageBox.Show("Choose an MP2 audio bitrate: 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 or 384 kb/s.");return;}
            // The combo boxes are read through Text, and the sample rate is parsed back from its
            // string item.
            Options.Width=Value("Picture width");Options.Height=Value("Picture height");Options.VideoRate=Value("Video bitrate (kb/s)");Options.MaximumRate=Value("Maximum fitting bitrate (kb/s)");Options.AudioRate=audio;Options.Channels=Value("Audio channels");Options.Gop=Value("GOP length (frames)");Options.FrameRate=fps.Text;Options.Aspect=aspect.Text;Options.SampleRate=int.Parse(sample.Text);DialogResult=DialogResult.OK;Close();};
        if(contrast)Style(rows);
    }
    private int Value(string name) { return (int)numbers[name].Value; }
    /// <summary>
    /// Registers the control under its label for Value, then lays it out with Row. A duplicate
    /// label throws from Dictionary.Add.
    /// </summary>
    private void Add(Control rows,string label,int value,int min,int max,int step){NumericUpDown input=new NumericUpDown{Minimum=min,Maximum=max,Value=value,Increment=step,Width=135,AccessibleName=label};numbers.Add(label,input);Row(rows,label,input);}
    private void Row(Control rows,string label,Control input){FlowLayoutPanel row=new FlowLayoutPanel{AutoSize=true,Margin=new Padding(0,5,0,5)};row.Controls.Add(new Label{Text=label,Width=350,AutoSize=false,Height=40});row.Controls.Add(input);rows.Controls.Add(row);}
    /// <summary>
    /// Recurses into nested panels so rows and buttons get the contrast colours too. Buttons get
    /// yellow text and a flat style.
    /// </summary>
    private void Style(Control parent){foreach(Control c in parent.Controls){c.BackColor=Color.Black;c.ForeColor=c is Button?Color.Yellow:Color.White;if(c is Button)((Button)c).FlatStyle=FlatStyle.Flat;Style(c);}}
}

/// <summary>
/// Decorative arrow that slides left and right on its own. It is excluded from tab order and
/// exposed to accessibility tools as a graphic.
/// </summary>
public sealed class DonationArrow : Control
{
    private readonly Timer animation; private double phase;
    public DonationArrow()
    {
        SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.Transparent;TabStop=false;
        AccessibleName="Animated arrow pointing to Please donate";AccessibleRole=AccessibleRole.Graphic;
        // At 33 ms per tick (about 30 per second) and 0.13 rad per tick, one full swing takes
        // about 48 ticks, roughly 1.6 s. The modulo keeps phase inside 0..2π.
        animation=new Timer{Interval=33}; animation.Tick+=delegate{phase=(phase+0.13)%(2*Math.PI);Invalidate();}; animation.Start();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        // Sin(phase)+1 runs from 0 to 2, so the whole arrow shifts right by 0 to 16% of Width.
        // Barb length and pen width scale with Height, and the pen is never thinner than 2 pixels.
        float drive=(float)(Math.Sin(phase)+1)*Width*0.08F,start=Width*0.12F+drive,end=Width*0.76F+drive,middle=Height*0.5F,barb=Height*0.2F;
        using(Pen pen=new Pen(Color.FromArgb(22,128,61),Math.Max(2,Height*0.1F))){pen.StartCap=pen.EndCap=LineCap.Round;pen.LineJoin=LineJoin.Round;
            e.Graphics.DrawLine(pen,start,middle,end,middle);e.Graphics.DrawLines(pen,new PointF[]{new PointF(end-barb,middle-barb),new PointF(end,middle),new PointF(end-barb,middle+barb)});}
    }
    /// <summary>
    /// Runs the timer only while the control is visible. The null check guards calls that arrive
    /// before the constructor assigns the timer.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e){base.OnVisibleChanged(e);if(animation!=null)animation.Enabled=Visible;}
    protected override void Dispose(bool disposing){if(disposing&&animation!=null)animation.Dispose();base.Dispose(disposing);}
}

public static class Branding
{
    public const string DonationUrl="https://paypal.me/jordansample";
    public const string VenmoUrl="https://account.venmo.com/u/Jordan_Sample";
    /// <summary>
    /// Draws in a fixed 256x256 coordinate space that ScaleTransform maps onto the requested size,
    /// so all sizes share one set of coordinates. The caller owns and must dispose the returned
    /// bitmap.
    /// </summary>
    public static Bitmap Draw(int size)
    {
        Bitmap image=new Bitmap(size,size,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using(Graphics g=Graphics.FromImage(image))
        {
            g.SmoothingMode=SmoothingMode.AntiAlias;g.ScaleTransform(size/256F,size/256F);
            using(LinearGradientBrush back=new LinearGradientBrush(new Rectangle(0,0,256,256),Color.FromArgb(20,31,67),Color.FromArgb(27,87,155),45F))g.FillEllipse(back,4,4,248,248);
            using(LinearGradientBrush disc=new LinearGradientBrush(new Rectangle(40,40,176,176),Color.FromArgb(238,250,255),Color.FromArgb(91,191,219),45F))g.FillEllipse(disc,40,40,176,176);
            using(Pen pen=new Pen(Color.FromArgb(180,255,255,255),7))g.DrawArc(pen,55,55,146,146,195,85);
            using(SolidBrush hole=new SolidBrush(Color.FromArgb(22,46,85)))g.FillEllipse(hole,96,96,64,64);
            using(SolidBrush inner=new SolidBrush(Color.FromArgb(20,31,67)))g.FillEllipse(inner,135,135,100,100);
            using(SolidBrush arrow=new SolidBrush(Color.FromArgb(255,181,63))) g.FillPolygon(arrow,new[]{new PointF(171,156),new PointF(171,212),new PointF(216,184)});
        }
        return image;
    }
    public static void WriteAssets(string folder)
    {
        // Creates the folder if needed, then writes a standalone 256-pixel PNG before building the
        // icon.
        Directory.CreateDirectory(folder);using(Bitmap png=Draw(256))png.Save(Path.Combine(folder,"DiscWorkshop.png"),System.Drawing.Imaging.ImageFormat.Png);
        int[] sizes={16,24,32,48,64,128,256}; byte[][] images=new byte[sizes.Length][];
        for(int i=0;i<sizes.Length;i++){using(Bitmap bitmap=Draw(sizes[i]))using(MemoryStream stream=new MemoryStream()){bitmap.Save(stream,System.Drawing.Imaging.ImageFormat.Png);images[i]=stream.ToArray();}}
        // Writes an ICO header: reserved 0, type 1 for icon, then the image count. Image data
        // begins after the 6-byte header and one 16-byte entry per image, so seven sizes give a
        // first offset of 6+16*7=118.
        using(FileStream file=File.Create(Path.Combine(folder,"DiscWorkshop.ico"))) using(BinaryWriter writer=new BinaryWriter(file)){writer.Write((ushort)0);writer.Write((ushort)1);writer.Write((ushort)sizes.Length);int offset=6+16*sizes.Length;
            // Width and height are single bytes, so 256 is written as 0 as the ICO format
            // requires. Each entry records 1 plane, 32 bits per pixel, the PNG byte length and the
            // running offset, and the offset advances by that length.
            for(int i=0;i<sizes.Length;i++){writer.Write((byte)(sizes[i]==256?0:sizes[i]));writer.Write((byte)(sizes[i]==256?0:sizes[i]));writer.Write((byte)0);writer.Write((byte)0);writer.Write((ushort)1);writer.Write((ushort)32);writer.Write(images[i].Length);writer.Write(offset);offset+=images[i].Length;}
            // Writes the PNG blobs in the same order as the directory entries, so each stored
            // offset points at its own image.
            foreach(byte[] image in images)writer.Write(image);}
    }

    /// <summary>
    /// The optional callback replaces the default browser launcher, for example to intercept the
    /// click. Each item passes its fixed URL constant to whichever opener is in use.
    /// </summary>
    public static ContextMenuStrip CreateDonationMenu(Control owner, Action<string> openDonation = null)
    {
        if (openDonation == null) openDonation = OpenDonation;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Donate with PayPal", null, delegate { openDonation(DonationUrl); });
        menu.Items.Add("Donate with Venmo", null, delegate { openDonation(VenmoUrl); });
        // Ties the menu's lifetime to the owner control so it is disposed with it.
        owner.Disposed += delegate { menu.Dispose(); };
        return menu;
    }

    /// <summary>
    /// Opens the URL through the shell's default handler. If the launch throws, a message box shows
    /// the URL and the error text so the user can open it by hand.
    /// </summary>
    private static void OpenDonation(string url)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true}); }
        catch (Exception e) { MessageBox.Show("Open " + url + " in your browser.\n" + e.Message, "Donate to Jordan Sample"); }
    }
    /// <summary>
    /// Drives WScript.Shell through late-bound reflection, so no interop assembly is referenced. It
    /// points the .lnk at the running executable with its first icon, and both COM objects are
    /// released in finally even if a step throws.
    /// </summary>
    public static void SaveShortcut(string path)
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(shellType); object link = null;
        try
        {
            link=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{path});
            Type linkType=link.GetType();
            // Each pair is a COM property name and its value, set in this order before Save is
            // called.
            foreach(string[] property in new[]{new[]{"TargetPath",Application.ExecutablePath},new[]{"WorkingDirectory",AppDomain.CurrentDomain.BaseDirectory},new[]{"IconLocation",Application.ExecutablePath+",0"},new[]{"Description","Disc Workshop — Made by Jordan Sample"}}) linkType.InvokeMember(property[0],BindingFlags.SetProperty,null,link,new object[]{property[1]});
            linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
        } finally { if(link!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Saving happens only after the user confirms the dialog, which starts in the desktop folder
    /// and asks before overwriting an existing file.
    /// </summary>
    public static void Shortcut(IWin32Window owner)
    {
        using(SaveFileDialog dialog=new SaveFileDialog{Title="Create Disc Workshop shortcut",Filter="Windows shortcut|*.lnk",FileName="Disc Workshop.lnk",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),OverwritePrompt=true})
        {
            if(dialog.ShowDialog(owner)==DialogResult.OK){SaveShortcut(dialog.FileName);MessageBox.Show("Shortcut created with the Disc Workshop icon.","Disc Workshop");}
        }
    }
}
