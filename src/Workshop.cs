/*
 * Windows Forms window that collects movie clips, tool paths and disc options, then runs a
 * background job that turns the clips into VCD, SVCD or XVCD MPEG volumes and, if asked, BIN/CUE
 * images sized for the chosen CD. Create copies the option values on the UI thread, runs the
 * pipeline in Task.Run through Engine helpers, and sends log lines and progress back with
 * BeginInvoke. The busy flag is shared by the long actions so only one starts at a time, and a
 * message filter reads it to swallow input on option controls meanwhile. SetupMovieOptions
 * regroups the fixed-position options into wrapping rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

class Workshop : Form
{
    /// <summary>
    /// Clip paths in playback order; Create casts every item to string, so only path strings are
    /// added here.
    /// </summary>
    ListBox sources = new ListBox();
    /// <summary>
    /// Finished CUE paths, plus any opened by hand; Burn passes the selected one to ImgBurn.
    /// </summary>
    ListBox images = new ListBox();
    /// <summary>
    /// The three tool boxes are saved to the settings file in this order; destination is the parent
    /// of each job folder, and log mirrors the lines written to job.log.
    /// </summary>
    TextBox ff = new TextBox(), vcd = new TextBox(), burn = new TextBox(), destination = new TextBox(), log = new TextBox();
    ComboBox standard = new ComboBox();
    NumericUpDown audio = new NumericUpDown();
    CheckBox hdr = new CheckBox(), archive = new CheckBox(), author = new CheckBox(), squeeze = new CheckBox();
    CheckBox oneCD = new CheckBox();
    ComboBox cdSize = new ComboBox(), outputFormat = new ComboBox();
    NumericUpDown customRate = new NumericUpDown();
    ProgressBar progress = new ProgressBar();
    Button create = new Button(), cancel = new Button();
    Label status = new Label();
    FlowLayoutPanel actions = new FlowLayoutPanel();
    Panel config = new Panel();
    /// <summary>
    /// Non-null only while Create runs; the Cancel button and Progress test it before use, and
    /// Create's finally disposes and clears it.
    /// </summary>
    CancellationTokenSource cancellation;
    /// <summary>
    /// Set by Create, ScanSubtitles and EditBreaks for their whole run; read by BusyInputFilter,
    /// the FormClosing handler, Burn and each of those methods to refuse a second start.
    /// </summary>
    bool busy;
    /// <summary>
    /// Folder of the most recent job; Open output prefers it to the output folder.
    /// </summary>
    string job;
    /// <summary>
    /// Three lines holding the tool paths, written at the start of each Create and read once in the
    /// constructor.
    /// </summary>
    readonly string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscWorkshop", "tools.txt");
    CheckBox lowVision = new CheckBox();
    CheckBox maxRate = new CheckBox();
    CheckBox manualBreaks = new CheckBox();
    NumericUpDown discCount = new NumericUpDown();
    ComboBox subtitleTracks = new ComboBox();
    /// <summary>
    /// Break times returned by BreakEditor; they count only while breakSources equals the current
    /// clip paths joined with newlines.
    /// </summary>
    List<double> breakTimes = new List<double>();
    /// <summary>
    /// subtitleSource is the single input last scanned for subtitle tracks; Create compares it with
    /// the current input.
    /// </summary>
    string breakSources, subtitleSource;
    FlowLayoutPanel optionRows, accessibilityBar; TableLayoutPanel movieRoot; Panel scroll;
    BusyInputFilter inputLock;
    CheckBox fadeBreaks = new CheckBox();
    NumericUpDown fadeDuration = new NumericUpDown();
    CheckBox blackBefore = new CheckBox(), blackAfter = new CheckBox();
    NumericUpDown beforeSeconds = new NumericUpDown(), afterSeconds = new NumericUpDown();
    /// <summary>
    /// Holds "1" when low-vision mode is on; any other content, or no file, reads as off.
    /// </summary>
    readonly string visionSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiscWorkshop", "accessibility.txt");
    // Optional advanced encoding controls.
    CheckBox useAdvanced = new CheckBox();
    /// <summary>
    /// advancedIdentity is "profile:standard index", e.g. "SVCD:1" for SVCD on PAL; the stored
    /// options are reused only while the identity still matches the current selections.
    /// </summary>
    EncodingOptions advancedOptions;
    string advancedIdentity;

    public Workshop()
    {
        // Automatic scaling is off; the low-vision sizes come from the explicit fonts and heights
        // set in ApplyMovieStyle and LayoutMovieRows.
        AutoScaleMode = AutoScaleMode.None;
        Text = "Disc Workshop 1.8.3 • VCD / SVCD / XVCD";
        MinimumSize = new System.Drawing.Size(800, 600);
        Size = new System.Drawing.Size(1080, 900);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new System.Drawing.Font("Segoe UI", 10f);
        BackColor = System.Drawing.Color.FromArgb(243, 245, 249);
        StartPosition = FormStartPosition.CenterScreen;

        // Nine rows filled in the order controls are added: header, sources, options, commands,
        // status, progress, images, log, footer; LayoutMovieRows finds them by these row numbers.
        TableLayoutPanel root = new TableLayoutPanel{Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 9};
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Seven fixed heights, then a percent row for the log and a 28-pixel footer;
        // LayoutMovieRows later overwrites most of these values.
        foreach (int height in new int[]{88,147,333,44,30,24,92}) root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,28));
        Controls.Add(root);

        TableLayoutPanel header = new TableLayoutPanel{Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1};
        root.Controls.Add(header);
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,85));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,54));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        header.Controls.Add(new PictureBox{Image=Branding.Draw(256),SizeMode=PictureBoxSizeMode.Zoom,Dock=DockStyle.Fill, Margin=new Padding(0,0,10,10)},0,0);
        Panel titles = new Panel{Dock=DockStyle.Fill};
        header.Controls.Add(titles,1,0);
        titles.Controls.Add(new Label{Left=0,Top=0,Width=620,Height=34,Text="DISC WORKSHOP", Font=new System.Drawing.Font("Segoe UI",20f,System.Drawing.FontStyle.Bold)});
        titles.Controls.Add(new Label{Left=2,Top=37,Width=620,Height=26,Text="VCD / SVCD / XVCD"});
        header.Controls.Add(new DonationArrow{Dock = DockStyle.Top,Height = 36,Margin = new Padding(0, 10, 0, 0)}, 2, 0);
        Button donate = new Button{Text="Please donate", Dock = DockStyle.Top,Height = 36,
            Margin = new Padding(5, 10, 0, 0),BackColor=System.Drawing.Color.FromArgb(22,128,61),ForeColor=System.Drawing.Color.White,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false};
        donate.FlatAppearance.BorderSize=0; donate.FlatAppearance.MouseOverBackColor=System.Drawing.Color.FromArgb(21,108,53);
        donate.FlatAppearance.MouseDownBackColor=System.Drawing.Color.FromArgb(16,88,43); header.Controls.Add(donate,3,0);
        ContextMenuStrip donationMenu = Branding.CreateDonationMenu(this);
        // The donation menu opens directly under the button by offsetting the point by the button
        // height.
        donate.Click += delegate { donationMenu.Show(donate, new System.Drawing.Point(0, donate.Height)); };

        TableLayoutPanel sourceBox = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
        sourceBox.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); sourceBox.RowStyles.Add(new RowStyle(SizeType.Percent,100)); sourceBox.RowStyles.Add(new RowStyle(SizeType.Absolute,43));
        sourceBox.Controls.Add(new Label{Text="1  Add movie files in playback order (DVD: VTS_XX_1.VOB onward; Blu-ray: selected STREAM clips)", AutoSize=true}); sources.Dock=DockStyle.Fill; sources.HorizontalScrollbar=true; sourceBox.Controls.Add(sources);
        actions.Dock=DockStyle.Fill;
        sourceBox.Controls.Add(actions);root.Controls.Add(sourceBox);
        AddButton(actions,"Add files…",()=>AddFiles());
        // Remove deletes only the selected clip and does nothing when no clip is selected.
        AddButton(actions,"Remove",()=>{if(sources.SelectedIndex>=0) sources.Items.RemoveAt(sources.SelectedIndex);});
        AddButton(actions,"Move up",()=>MoveClip(-1));
        AddButton(actions,"Move down",()=>MoveClip(1));
        AddButton(actions,"Source help",()=>MessageBox.Show("DVD: open VIDEO_TS and add one title set's numbered VOBs, excluding _0 menu files.\nBlu-ray/UHD: open BDMV\\STREAM and select the movie's M2TS clips in correct order.\n\nThis version does not parse DVD titles or Blu-ray MPLS playlists. Seamless branching and multi-angle titles require a preassembled movie file. It does not decrypt discs.\n\nEach clip must have video and the selected audio stream. To burn subtitles, use one assembled movie file and choose an embedded track or external text subtitle file.","Choosing a movie"));

        config.Dock=DockStyle.Fill;root.Controls.Add(config);
        // Tool rows sit 34 pixels apart; SetupMovieOptions groups controls by Top / 34, so these
        // Top values decide which option row each control lands in.
        ToolRow("FFmpeg",ff,0);
        ToolRow("VCDImager",vcd,34);
        ToolRow("ImgBurn",burn,68);
        config.Controls.Add(new Label{Text="Output folder",Left=0,Top=108,Width=110});
        destination.SetBounds(115,104,650,28); destination.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; config.Controls.Add(destination);
        Button selectFolder = new Button{Text="Browse…",Left=775,Top=103,Width=120,Height=30,Anchor=AnchorStyles.Top|AnchorStyles.Right};config.Controls.Add(selectFolder);
        selectFolder.Click += delegate { using(FolderBrowserDialog dlg = new FolderBrowserDialog()) if(dlg.ShowDialog()==DialogResult.OK) destination.Text=dlg.SelectedPath; };
        // Index 1 means PAL everywhere: Create tests SelectedIndex == 1, and the advanced-options
        // identity includes this index.
        standard.Items.AddRange(new object[]{"NTSC (North America / Japan)","PAL (Europe / other regions)"});standard.SelectedIndex=0;standard.DropDownStyle=ComboBoxStyle.DropDownList;standard.SetBounds(0,145,285,28);config.Controls.Add(standard);
        // The stream number goes straight to the conversion arguments; the box allows 0 to 31.
        config.Controls.Add(new Label{Text="Audio stream (0 = first)",Left=300,Top=149,Width=172});audio.SetBounds(475,145,55,28);audio.Maximum=31;config.Controls.Add(audio);
        hdr.Text="HDR → SDR (HDR10 / HLG sources)";hdr.SetBounds(545,143,340,32);config.Controls.Add(hdr);
        archive.Text="Keep copies of source files";archive.SetBounds(0,181,270,30);config.Controls.Add(archive);
        author.Text="Author burnable BIN/CUE images (requires VCDImager)";author.Checked=true;author.SetBounds(285,181,580,30);config.Controls.Add(author);
        squeeze.Text="Anamorphic squeeze for 16:9 TV (set TV to Full / Wide; off = 4:3 letterbox)";squeeze.Checked=true;squeeze.SetBounds(0,217,875,30);config.Controls.Add(squeeze);
        oneCD.Text="Fit whole film on one CD (automatic lower bitrate; off by default)";oneCD.Checked=false;oneCD.SetBounds(0,253,650,30);config.Controls.Add(oneCD);
        cdSize.Items.AddRange(new object[]{"74-minute CD","80-minute CD"});cdSize.SelectedIndex=0;cdSize.DropDownStyle=ComboBoxStyle.DropDownList;cdSize.SetBounds(665,253,205,28);config.Controls.Add(cdSize);
        // The item order VCD, SVCD, XVCD is what SelectedProfile maps; SetupMovieOptions replaces
        // the labels but keeps this order.
        outputFormat.Items.AddRange(new object[]{"VCD","SVCD","XVCD"});outputFormat.SelectedIndex=0;outputFormat.DropDownStyle=ComboBoxStyle.DropDownList;config.Controls.Add(new Label{Text="Output format",Left=0,Top=291,Width=110});outputFormat.SetBounds(115,287,140,28);config.Controls.Add(outputFormat);
        // Range 200–2500 kb/s in steps of 50, default 1800; it starts disabled because VCD, the
        // default format, uses a fixed 1150 in Create.
        config.Controls.Add(new Label{Text="Video bitrate (kb/s)",Left=275,Top=291,Width=145});customRate.SetBounds(425,287,95,28);customRate.Minimum=200;customRate.Maximum=2500;customRate.Value=1800;customRate.Increment=50;customRate.Enabled=false;config.Controls.Add(customRate);
        config.Controls.Add(new Label{Text="VCD: standard • SVCD: MPEG-2 • XVCD: custom",Left=535,Top=291,Width=395});
        // The custom rate is editable only for SVCD or XVCD and only while no one-CD, maximum-rate
        // or advanced mode supplies the rate.
        outputFormat.SelectedIndexChanged+=delegate{ customRate.Enabled=outputFormat.SelectedIndex>0 && !oneCD.Checked && !maxRate.Checked && !useAdvanced.Checked; };
        oneCD.CheckedChanged+=delegate{ customRate.Enabled=outputFormat.SelectedIndex>0 && !oneCD.Checked && !maxRate.Checked && !useAdvanced.Checked; };

        FlowLayoutPanel commands = new FlowLayoutPanel{Dock=DockStyle.Fill};root.Controls.Add(commands);
        create.Text="Create Video CDs";create.Size=new System.Drawing.Size(190,36);create.BackColor=System.Drawing.Color.FromArgb(35,88,204);create.ForeColor=System.Drawing.Color.White;create.FlatStyle=FlatStyle.Flat;
        // The async handler keeps the window responsive while Create awaits the worker; Create
        // itself returns at once if already busy.
        create.Click+=async delegate{await Create();};commands.Controls.Add(create);
        // Cancel only signals the token; the worker stops at its next check and Create's catch
        // sets the final status.
        cancel.Text="Cancel";cancel.Size=new System.Drawing.Size(100,36);cancel.Enabled=false;cancel.Click+=delegate{if(cancellation!=null){cancellation.Cancel();status.Text="Cancelling…";}};commands.Controls.Add(cancel);
        // Opens the latest job folder if it still exists, otherwise the output folder; nothing
        // happens if that folder is missing.
        AddButton(commands,"Open output",()=>{if(Directory.Exists(job??destination.Text)) Process.Start(new ProcessStartInfo(job??destination.Text){UseShellExecute=true});});
        AddButton(commands,"Create shortcut…",()=>Branding.Shortcut(this));
        status.Text="Ready • Choose output format and CD size • Quiet audio + black-screen disc breaks enabled";status.Dock=DockStyle.Fill;root.Controls.Add(status);
        progress.Dock=DockStyle.Fill;progress.Maximum=100;progress.AccessibleName="Current stage progress";root.Controls.Add(progress);

        TableLayoutPanel completed = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};completed.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));completed.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,195));
        images.Dock=DockStyle.Fill;images.HorizontalScrollbar=true;completed.Controls.Add(images);
        FlowLayoutPanel completedActions = new FlowLayoutPanel{Dock=DockStyle.Fill};completed.Controls.Add(completedActions);
        root.Controls.Add(completed);
        AddButton(completedActions,"Burn selected CD…",()=>Burn());
        AddButton(completedActions,"Open existing CUE…",()=>{using(OpenFileDialog dlg=new OpenFileDialog{Filter="VCD cue sheet|*.cue"}) if(dlg.ShowDialog()==DialogResult.OK){images.Items.Add(dlg.FileName);images.SelectedIndex=images.Items.Count-1;}});

        log.Dock=DockStyle.Fill;log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Both;log.WordWrap=false;log.Font=new System.Drawing.Font("Consolas",9f);root.Controls.Add(log);
        FlowLayoutPanel bottom = new FlowLayoutPanel{Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false};
        bottom.Controls.Add(new Label{AutoSize=true,Text="4K and HD are downscaled to SD. Player must support Video CD/CD-R. Burning opens ImgBurn for drive selection and final Write."});
        Label creator = new Label{Name="creatorCredit", AutoSize=true,Text="Made by Sam Rivera"};
        bottom.Controls.Add(creator);root.Controls.Add(bottom);

        // Engine.Find takes a file name and fallback paths; whatever it returns is shown here and
        // may be replaced by the saved settings below.
        ff.Text=Engine.Find("ffmpeg.exe",@"C:\Program Files (x86)\Common Files\AutoPod\ffmpeg\bin\ffmpeg.exe");
        vcd.Text=Engine.Find("vcdimager.exe");
        burn.Text=Engine.Find("ImgBurn.exe",@"C:\Program Files (x86)\ImgBurn\ImgBurn.exe",@"C:\Program Files\ImgBurn\ImgBurn.exe");
        destination.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"DiscWorkshop");
        // Saved paths are used only when the file has at least three lines, and each one only if
        // that file still exists; read errors leave the found defaults.
        try{if(File.Exists(settings)){string[] lines=File.ReadAllLines(settings);if(lines.Length>=3){if(File.Exists(lines[0]))ff.Text=lines[0];if(File.Exists(lines[1]))vcd.Text=lines[1];if(File.Exists(lines[2]))burn.Text=lines[2];}}}catch(IOException){}catch(UnauthorizedAccessException){}
        // Must come after every option control is placed, because it regroups them by their
        // current positions.
        SetupMovieOptions(root);
        // Closing is refused while busy, since the worker still writes into the job folder and
        // posts updates to this form.
        FormClosing+=delegate(object sender, FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show("Cancel the conversion and wait for it to stop before closing.");}};
    }
    /// <summary>
    /// Each action runs inside a handler that turns any exception into a message box; Burn relies
    /// on this to report problems by throwing.
    /// </summary>
    void AddButton(Control parent,string text,Action action)
    {
        Button b = new Button{Text=text,AutoSize=true,Height=32,Margin=new Padding(0,4,8,4)};
        b.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"Disc Workshop");}};
        parent.Controls.Add(b);
    }
    /// <summary>
    /// The label sits 6 pixels lower than the 28-pixel box so their text lines up; the browse
    /// button writes the chosen executable into the box.
    /// </summary>
    void ToolRow(string label,TextBox box,int y)
    {
        config.Controls.Add(new Label{Text=label,Left=0,Top=y+6,Width=110});
        box.SetBounds(115,y,650,28);box.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;config.Controls.Add(box);
        Button b=new Button{Text="Locate .exe…",Left=775,Top=y,Width=120,Height=29,Anchor=AnchorStyles.Top|AnchorStyles.Right};config.Controls.Add(b);
        b.Click+=delegate{using(OpenFileDialog dlg=new OpenFileDialog{Filter="Executable|*.exe"}) if(dlg.ShowDialog()==DialogResult.OK)box.Text=dlg.FileName;};
    }
    void AddFiles()
    {
        // Selected files are sorted case-insensitively by full path and appended after existing
        // entries, so picking VTS_01_2.VOB and vts_01_1.vob adds vts_01_1 first.
        using(OpenFileDialog dlg = new OpenFileDialog{Multiselect=true,Filter="Video files|*.vob;*.m2ts;*.mts;*.mp4;*.mkv;*.avi;*.mov;*.mpg;*.mpeg;*.ts|All files|*.*"})
        if(dlg.ShowDialog()==DialogResult.OK)foreach(string name in dlg.FileNames.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase))sources.Items.Add(name);
    }
    /// <summary>
    /// Example: selected index 2 with delta −1 moves the item to index 1 and keeps it selected;
    /// moving the first item up, the last item down, or with no selection does nothing.
    /// </summary>
    void MoveClip(int delta)
    {
        int source=sources.SelectedIndex, target=source+delta;
        if(source<0||target<0||target>=sources.Items.Count)return;
        object item=sources.Items[source];sources.Items.RemoveAt(source);sources.Items.Insert(target,item);sources.SelectedIndex=target;
    }
    /// <summary>
    /// Callable from the worker thread because the change is posted with BeginInvoke; once the text
    /// passes 120,000 characters only the last 60,000 are kept, so a 130,000-character log drops to
    /// 60,000 before the new line.
    /// </summary>
    void Log(string value)
    {
        // Posting to a disposed form would fail, so late worker lines are dropped.
        if(IsDisposed)return;
        BeginInvoke((Action)delegate{if(log.TextLength>120000)log.Text=log.Text.Substring(log.TextLength-60000);log.AppendText(value+Environment.NewLine);});
    }
    /// <summary>
    /// A negative percent switches the bar to marquee; other values are clamped to 0–100, so 140
    /// shows as 100.
    /// </summary>
    void Progress(int percent,string message)
    {
        if(IsDisposed)return;
        BeginInvoke((Action)delegate{
            // After Cancel is pressed, worker updates are ignored so the "Cancelling…" text stays
            // visible.
            if(cancellation!=null && cancellation.IsCancellationRequested)return;
            progress.Style=percent<0?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;
            progress.Value=Math.Max(0,Math.Min(100,percent));status.Text=message;
        });
    }
    /// <summary>
    /// Installed for the whole application; PreFilterMessage returning true discards the message
    /// before any control receives it.
    /// </summary>
    sealed class BusyInputFilter : IMessageFilter
    {
        readonly Workshop owner;
        public BusyInputFilter(Workshop form) { owner = form; }
        public bool PreFilterMessage(ref Message m)
        {
            // While idle every message passes untouched.
            if(!owner.busy)return false;
            // Messages for windows that map to no control of this application pass through.
            Control target = Control.FromChildHandle(m.HWnd);
            if(target==null)return false;
            bool inConfiguration=false;
            // Walks up the parent chain to learn whether the target sits inside the options panel
            // or the clip buttons.
            for(Control current=target;current!=null;current=current.Parent)
            {
                if(current==owner.config || current==owner.actions){inConfiguration=true;break;}
            }
            // The four path boxes keep receiving input so their text can be selected and scrolled;
            // LockMovieInputs makes them read-only instead.
            if(!inConfiguration || target==owner.ff || target==owner.vcd || target==owner.burn || target==owner.destination)return false;
            const int WM_KEYDOWN=0x0100, WM_KEYUP=0x0101, WM_CHAR=0x0102, WM_SYSKEYDOWN=0x0104, WM_SYSKEYUP=0x0105, WM_SYSCHAR=0x0106;
            const int WM_LBUTTONDOWN=0x0201, WM_LBUTTONUP=0x0202, WM_LBUTTONDBLCLK=0x0203, WM_RBUTTONDOWN=0x0204, WM_RBUTTONUP=0x0205, WM_MOUSEWHEEL=0x020A;
            // WParam 9 is the Tab virtual key, let through so keyboard focus can still leave the
            // locked area.
            if(m.Msg==WM_KEYDOWN && m.WParam.ToInt32()==9)return false;
            // Only keyboard, mouse-button and wheel messages are discarded; moves and painting
            // pass, so locked controls still look enabled but ignore input.
            return m.Msg==WM_KEYDOWN || m.Msg==WM_KEYUP || m.Msg==WM_CHAR || m.Msg==WM_SYSKEYDOWN || m.Msg==WM_SYSKEYUP || m.Msg==WM_SYSCHAR ||
                m.Msg==WM_LBUTTONDOWN || m.Msg==WM_LBUTTONUP || m.Msg==WM_LBUTTONDBLCLK || m.Msg==WM_RBUTTONDOWN || m.Msg==WM_RBUTTONUP || m.Msg==WM_MOUSEWHEEL;
        }
    }

    /// <summary>
    /// Validates the inputs, copies every option into locals, creates a fresh job folder, then runs
    /// convert, measure, plan, split and author steps on a worker thread, and finally shows the CUE
    /// list or the failure on the UI thread.
    /// </summary>
    async Task Create()
    {
        if(busy)return;
        if(sources.Items.Count==0){MessageBox.Show("Add the movie's video files first.");return;}
        // FFmpeg is always required; VCDImager only when authoring is checked.
        if(!File.Exists(ff.Text) || (author.Checked && !File.Exists(vcd.Text))){MessageBox.Show("Locate FFmpeg and VCDImager above. You can uncheck authoring to create MPEG files only. See README for setup links.");return;}
        // The paths are copied into an array so the worker never touches the ListBox.
        string[] inputs=sources.Items.Cast<string>().ToArray();
        if(inputs.Any(p=>!File.Exists(p))){MessageBox.Show("A source is missing. Insert the source disc or select files again.");return;}
        string encoder=ff.Text,imager=vcd.Text;
        // All control values are read here on the UI thread; the worker uses only these locals.
        bool pal=standard.SelectedIndex==1,tone=hdr.Checked,copy=archive.Checked,makeImages=author.Checked,anamorphic=squeeze.Checked,compact=oneCD.Checked;
        int track=(int)audio.Value,minutes=cdSize.SelectedIndex==1?80:74;
        bool maximize=maxRate.Checked, manual=manualBreaks.Checked;
        int requestedCount=(int)discCount.Value;
        double[] requested=breakTimes.ToArray();
        SubtitleChoice subtitle=subtitleTracks.SelectedItem as SubtitleChoice;
        // Manual breaks count only if they were chosen for exactly this clip list, compared with
        // the same newline-joined key EditBreaks stores.
        if(manual && (requested.Length==0 || breakSources!=String.Join("\n",inputs))){MessageBox.Show("Choose disc breaks for the current source files first.");return;}
        if(subtitle!=null && subtitle.Enabled && inputs.Length!=1){MessageBox.Show("For subtitle burning, select one assembled movie file so caption times and track selection stay aligned.");return;}
        // An external subtitle file has a FilePath and skips this check; an embedded track needs a
        // scan of the current input.
        if(subtitle!=null && subtitle.Enabled && subtitleSource!=inputs[0] && String.IsNullOrEmpty(subtitle.FilePath)){MessageBox.Show("Scan subtitle tracks for the current movie first.");return;}
        string format=SelectedProfile;
        // Advanced options apply only to SVCD and XVCD and are copied, so edits made in the dialog
        // during the run do not reach the worker.
        EncodingOptions encoding=(useAdvanced.Checked && format!="VCD")?advancedOptions.Copy():null;
        // The rate is chosen before the VCD-to-XVCD switch below, so VCD with maximum rate keeps
        // 1150 here while the format becomes XVCD.
        int selectedRate=encoding!=null?encoding.VideoRate:(format=="VCD"?1150:(int)customRate.Value);
        if((compact||maximize) && format=="VCD") format="XVCD";
        // An unchecked option gives zero seconds, which later tests treat as off.
        double fades=fadeBreaks.Checked?(double)fadeDuration.Value:0;
        double opening=blackBefore.Checked?(double)beforeSeconds.Value:0;
        double ending=blackAfter.Checked?(double)afterSeconds.Value:0;
        // Any of these forces the two-stage route: clips become .mkv through LosslessArgs and
        // EncodeVolumes builds the discs; otherwise FFmpeg writes .mpg clips and splits them
        // directly.
        bool reencode=maximize || manual || compact || encoding!=null || fades>0 || opening>0 || ending>0;
        // FFprobe is looked up by name with the folder of the chosen FFmpeg as fallback; every
        // route needs it because durations are measured.
        string probe=Engine.Find("ffprobe.exe",Path.Combine(Path.GetDirectoryName(encoder),"ffprobe.exe"));
        if(!File.Exists(probe)){MessageBox.Show("FFprobe.exe is needed for timing and disc planning. Put it beside ffmpeg.exe or in the app's tools folder.");return;}
        try
        {
            // A relative path is rejected because it would resolve against the process working
            // folder.
            if(!Path.IsPathRooted(destination.Text))throw new Exception("Choose an absolute output folder.");
            Directory.CreateDirectory(destination.Text);
            // The folder name is VCD- plus a yyyyMMdd-HHmmss timestamp and the first six hex
            // digits of a new GUID, so two jobs started in the same second still differ.
            job=Path.Combine(destination.Text,"VCD-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
            Directory.CreateDirectory(job);
            try {
                // A failure to save the tool paths is ignored and the job continues.
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                File.WriteAllLines(settings,new string[]{ff.Text,vcd.Text,burn.Text});
            } catch(IOException) {} catch(UnauthorizedAccessException) {}
        } catch(Exception ex) {MessageBox.Show(ex.Message);return;}
        // The worker captures this local instead of reading the field.
        string work=job;
        busy=true;LockMovieInputs(true);
        // The token is taken now because Create's finally later disposes and clears the
        // cancellation field.
        cancel.Enabled=true;images.Items.Clear();log.Clear();cancellation=new CancellationTokenSource();CancellationToken token=cancellation.Token;progress.Value=0;progress.Style=ProgressBarStyle.Marquee;status.Text="Preparing conversion…";
        try
        {
            string[] outputFiles=await Task.Run(delegate
            {
                // job.log is overwritten, written as UTF-8 without a byte-order mark, and closed
                // when the worker returns or throws.
                using(StreamWriter writer=new StreamWriter(Path.Combine(work,"job.log"),false,new UTF8Encoding(false)))
                {
                    Action<string> report=delegate(string line)
                    {
                        // The lock serializes writes if report is called from more than one
                        // thread; Flush keeps the file current if the job fails midway.
                        lock(writer){writer.WriteLine(line);writer.Flush();}
                        Log(line);
                    };
                    // One-CD mode measures every source, adds the black-screen time and derives a
                    // single bitrate that fits the chosen CD size.
                    if(compact)
                    {
                        Progress(-1,"Measuring film duration for one-CD bitrate…");
                        double duration=inputs.Sum(p=>Engine.Duration(probe,p,work,token,report));
                        selectedRate=Engine.MaximumRate(duration+opening+ending,minutes,format,encoding);
                        report("One-CD "+format+" enabled: estimated duration "+Engine.Number(duration)+" seconds; video "+selectedRate+" kb/s, audio "+(encoding==null?224:encoding.AudioRate)+" kb/s; "+minutes+"-minute media.");
                    }
                    List<string> clipNames=new List<string>();
                    for(int i=0;i<inputs.Length;i++)
                    {
                        // Checked between clips; during a clip the token is passed to Engine.Run.
                        token.ThrowIfCancellationRequested();
                        string input=inputs[i];
                        // Optionally make the archive first so an optical-source failure does not occur halfway through more work.
                        if(copy)
                        {
                            // Copies are named source-000, source-001 and so on with the original
                            // extension; CreateNew throws rather than overwrite an existing file.
                            string archivePath=Path.Combine(work,"source-"+i.ToString("D3")+Path.GetExtension(input));
                            report("Copying source "+(i+1)+" / "+inputs.Length);Progress(-1,"Copying source "+(i+1)+" / "+inputs.Length);
                            // Copies in 1 MiB chunks and checks for cancellation after every read.
                            using(FileStream source=File.OpenRead(input),destination=new FileStream(archivePath,FileMode.CreateNew,FileAccess.Write)){byte[] buffer=new byte[1024*1024];int read;while((read=source.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();destination.Write(buffer,0,read);}}
                            // Later steps read the copy, so the source disc is no longer needed
                            // for this clip.
                            input=archivePath;
                        }
                        // Names are relative to the job folder: clip-000.mkv on the re-encode
                        // route, clip-000.mpg otherwise.
                        string converted="clip-"+i.ToString("D3")+(reencode?".mkv":".mpg");
                        report("Converting clip "+(i+1)+" / "+inputs.Length);string stage="Converting clip "+(i+1)+" / "+inputs.Length+" • ";
                        // A fresh tracker per clip turns FFmpeg output lines into percentages for
                        // the progress bar.
                        Progress(-1,stage+"reading duration…");Engine.ConversionProgress tracker=new Engine.ConversionProgress(0);
                        // The subtitle is prepared per clip using its index; Create already allows
                        // burn-in only with a single input.
                        string preparedSubtitle=Engine.PrepareSubtitle(encoder,input,subtitle,work,i,token,report);
                        string[] args=Engine.WithSubtitles(Engine.ConvertArgs(input,converted,pal,tone,track,anamorphic,selectedRate,compact,format,encoding),subtitle,preparedSubtitle);
                        if(reencode) args=Engine.LosslessArgs(args,pal,encoding);
                        // Every FFmpeg line goes to the log and to the tracker, which reports
                        // percent and detail text.
                        Engine.Run(encoder,args,work,token,delegate(string line){report(line);tracker.Observe(line,delegate(int percent,string detail){Progress(percent,stage+detail);});});
                        Progress(100,stage+"100%");
                        clipNames.Add(converted);
                    }
                    // Each line reads file 'clip-000.mkv', the list syntax FFmpeg's concat demuxer
                    // reads; the names resolve inside the job folder.
                    File.WriteAllLines(Path.Combine(work,"clips.txt"),clipNames.Select(n=>"file '"+n+"'"),new UTF8Encoding(false));
                    // Duration is measured again on the converted clips, because those are what
                    // gets cut into discs.
                    double totalDuration=clipNames.Sum(delegate(string p){return Engine.Duration(probe,p,work,token,report);});
                    // Seconds of video one disc can hold after its black screens: if VolumeSeconds
                    // returns 3000 and both screens are 4 s, 2992 remain.
                    double analyzedVideoSeconds=Engine.VolumeSeconds(format,selectedRate,minutes,encoding==null?224:encoding.AudioRate)-opening-ending;
                    // Manual mode uses the chosen times; one-CD mode uses no cuts, giving one
                    // volume; otherwise AnalyzeCuts picks boundaries, given the full duration and
                    // requested disc count when maximizing, or the per-disc seconds and a count of
                    // 0.
                    List<Engine.DiscCut> cuts=manual?
                        Engine.ManualCuts(requested,totalDuration,pal,encoding==null?0:encoding.Fps):
                        (compact?
                            new List<Engine.DiscCut>():
                            Engine.AnalyzeCuts(encoder,probe,"clips.txt",work,totalDuration,token,report,Progress,maximize?totalDuration:analyzedVideoSeconds,300,maximize?requestedCount:0));
                    Engine.WritePlan(work,cuts,totalDuration,compact,selectedRate,minutes,report,format,analyzedVideoSeconds,encoding==null?224:encoding.AudioRate);
                    // These notes are appended to DISC-PLAN.txt in the job folder as well as
                    // logged; 224 kb/s and 2500 kb/s are the figures used when no advanced options
                    // exist.
                    if(maximize||compact){string m="Calculated rates are recorded in DISC-BITRATES.csv ("+(encoding==null?2500:encoding.MaximumRate)+" kb/s ceiling).";report(m);File.AppendAllText(Path.Combine(work,"DISC-PLAN.txt"),m+Environment.NewLine);}
                    if(encoding!=null){string m="Custom encoding: "+encoding.Width+"x"+encoding.Height+", "+encoding.FrameRate+" fps, "+encoding.Aspect+", audio "+encoding.AudioRate+" kb/s / "+encoding.SampleRate+" Hz / "+encoding.Channels+" channel(s), GOP "+encoding.Gop+".";report(m);File.AppendAllText(Path.Combine(work,"DISC-PLAN.txt"),m+Environment.NewLine);}
                    Progress(-1,compact?"Preparing one-CD "+format+"…":"Splitting at selected disc boundaries…");
                    // The fade note is written only when there is at least one break to fade
                    // across.
                    if(fades>0 && cuts.Count>0){string m="Disc-break picture/audio fades: "+Engine.Number(fades)+" seconds per side, shortened on small volumes; no frames or running time removed.";report(m);File.AppendAllText(Path.Combine(work,"DISC-PLAN.txt"),m+Environment.NewLine);}
                    if(opening>0||ending>0){string m="Every disc: "+Engine.Number(opening)+" seconds of silent black before video; "+Engine.Number(ending)+" seconds after video / fade. Included in capacity and bitrate calculations.";report(m);File.AppendAllText(Path.Combine(work,"DISC-PLAN.txt"),m+Environment.NewLine);}
                    // The re-encode route builds each disc file in EncodeVolumes; the direct route
                    // splits in one FFmpeg run and ValidateCuts checks the result against the
                    // plan.
                    if(reencode) Engine.EncodeVolumes(encoder,probe,work,cuts,totalDuration,pal,format,selectedRate,maximize||compact,minutes,token,report,Progress,encoding,fades,opening,ending);
                    else {
                        Engine.Run(encoder,Engine.PlannedOutputArgs("clips.txt",cuts,compact,format,selectedRate),work,token,report);
                        Engine.ValidateCuts(work,cuts);
                    }
                    // Only on the direct route for XVCD or one-CD output other than SVCD: each
                    // padded-X.mpg in the job folder is passed to RemoveEmptyPadding with the
                    // output name disc-X.mpg.
                    if(!reencode&&format!="SVCD"&&(compact||format=="XVCD")){Progress(-1,"Removing empty VCD padding for one-CD XVCD…");foreach(string padded in Directory.GetFiles(work,"padded-*.mpg"))Engine.RemoveEmptyPadding(padded,Path.Combine(work,Path.GetFileName(padded).Replace("padded-","disc-")),token);}
                    // Disc files are ordered by a plain sort of their full paths.
                    string[] volumes=Directory.GetFiles(work,"disc-*.mpg").OrderBy(delegate(string x){return x;}).ToArray();
                    if(volumes.Length==0)throw new Exception("No disc segments were created.");
                    // The count must match the plan: two cuts must give exactly three disc files.
                    if(volumes.Length!=cuts.Count+1)throw new Exception("Disc splitting did not match the planned boundaries. Check the log and source timestamps.");
                    // In one-CD mode the MPEG size is scaled by 2352/2324 and a fixed 2,822,400
                    // bytes is added: a 600,000,000-byte file gives about 610,051,000, which must
                    // not exceed DiscCapacity for the chosen minutes.
                    if(compact && new FileInfo(volumes[0]).Length/2324d*2352d+2822400d>Engine.DiscCapacity(minutes))throw new Exception("The finished video exceeds the selected CD capacity, possibly because the source duration was inaccurate. Choose larger media or use multiple discs. No ready-to-burn result has been marked complete.");
                    List<string> discImages=new List<string>();
                    // The label is the disc file name without extension, and Author must leave
                    // label.bin and label.cue in the job folder; a missing or empty result stops
                    // the job.
                    if(makeImages)foreach(string volume in volumes)
                    {
                        token.ThrowIfCancellationRequested();string label=Path.GetFileNameWithoutExtension(volume);
                        Progress(-1,"Authoring CD "+(discImages.Count+1)+" / "+volumes.Length+"…");
                        Engine.Author(imager,label,work,token,report,format);
                        string bin=Path.Combine(work,label+".bin"),cue=Path.Combine(work,label+".cue");
                        if(!File.Exists(cue)||!File.Exists(bin)||new FileInfo(bin).Length==0) throw new Exception("Authoring produced no usable image.");
                        // The authored BIN is also checked against the CD capacity before its CUE
                        // is listed.
                        if(new FileInfo(bin).Length>Engine.DiscCapacity(minutes)) throw new Exception("The authored image exceeds the selected CD capacity. Use larger media or multiple discs; this image is not ready to burn.");
                        discImages.Add(cue);
                    }
                    // COMPLETE.txt is written only after every check above passes, so its presence
                    // marks a finished job.
                    File.WriteAllText(Path.Combine(work,"COMPLETE.txt"),makeImages?"Authored successfully. Burn each CUE with its matching BIN in the same folder. Physical burning is a separate step.":"MPEG conversion completed. Author these files with VCDImager before burning a Video CD.");
                    File.WriteAllText(Path.Combine(work,"PLAYBACK.txt"),anamorphic?"Anamorphic squeeze: set the TV to Full / Wide 16:9 stretch (not zoom). Encoded as 4:3; automatic switching is not expected. Scope films retain top/bottom bars to preserve their original aspect ratio.":"Standard 4:3 letterbox: display as 4:3 without widescreen stretching.");
                    // Returns the CUE paths, or an empty array when authoring is off.
                    return discImages.ToArray();
                }
            });
            // Runs on the UI thread again after the await, so the controls can be updated
            // directly.
            images.Items.AddRange(outputFiles);
            if(outputFiles.Length>0)images.SelectedIndex=0;
            progress.Style=ProgressBarStyle.Continuous;progress.Value=100;status.Text=makeImages?("Ready to burn • "+outputFiles.Length+" CD image(s). Select each disc and click Burn selected CD."):"MPEG files created • authoring was disabled. Open output to view them.";
        }
        catch(OperationCanceledException){status.Text="Cancelled • partial files retained in output; do not burn partial images.";}
        catch(Exception ex){
            // The log gets the full exception text including the stack trace; the message box
            // shows only the message.
            status.Text="Failed • inspect job.log in the output folder";Log(ex.ToString());MessageBox.Show(ex.Message,"Conversion failed");
        }
        finally{progress.Style=ProgressBarStyle.Continuous;busy=false;LockMovieInputs(false);cancel.Enabled=false;cancellation.Dispose();cancellation=null;}
    }
    /// <summary>
    /// Starts ImgBurn in write mode with verify on for the selected CUE and returns without
    /// waiting; every problem is thrown and shown by the AddButton wrapper.
    /// </summary>
    void Burn()
    {
        if(busy)throw new Exception("Wait for the conversion to finish.");
        if(images.SelectedItem==null)throw new Exception("Select a finished CUE image first.");
        if(!File.Exists(burn.Text))throw new Exception("Locate ImgBurn.exe above first. See README for its official download page.");
        string cue=images.SelectedItem.ToString();
        if(!File.Exists(cue))throw new Exception("The CUE file is missing.");
        ProcessStartInfo psi=new ProcessStartInfo(burn.Text,Engine.Args("/MODE","WRITE","/SRC",cue,"/VERIFY","YES"));
        // The working folder is the CUE's folder, where Create left the matching BIN.
        psi.UseShellExecute=false;psi.WorkingDirectory=Path.GetDirectoryName(cue);Process.Start(psi);
        status.Text="ImgBurn opened • insert blank CD-R, select writer, then click Write. Verify stays enabled.";
    }
    /// <summary>
    /// Maps 1 to SVCD, 2 to XVCD and any other index, including −1, to VCD.
    /// </summary>
    string SelectedProfile
    {
        get
        {
            return outputFormat.SelectedIndex==1?"SVCD":(outputFormat.SelectedIndex==2?"XVCD":"VCD");
        }
    }
    void SetupMovieOptions(TableLayoutPanel root)
    {
        // Moves the main table into a scrolling panel, adds the accessibility bar and turns the options into wrapping rows.
        movieRoot = root; root.Parent.Controls.Remove(root);
        // Each child gets its cell in the order it was added, so GetControlFromPosition finds it on Mono too.
        for(int i=0;i<root.Controls.Count;i++)root.SetCellPosition(root.Controls[i],new TableLayoutPanelCellPosition(0,i));
        // The table moves into an auto-scrolling panel that fills the form; with the table docked
        // at the top with an explicit height, the panel scrolls when the table is taller.
        scroll = new Panel{Dock=DockStyle.Fill, AutoScroll=true}; Controls.Add(scroll); scroll.Controls.Add(root);
        // SendToBack makes the bar dock before the fill panel, so it takes the top strip and the
        // scroll panel gets the rest.
        accessibilityBar = new FlowLayoutPanel{Dock=DockStyle.Top,Height=48,Padding=new Padding(18,4,0,4),WrapContents=false}; Controls.Add(accessibilityBar); accessibilityBar.SendToBack();
        // The application-wide filter is removed when the form closes.
        inputLock=new BusyInputFilter(this); Application.AddMessageFilter(inputLock); FormClosed+=delegate{Application.RemoveMessageFilter(inputLock);};
        root.Dock=DockStyle.Top; root.AutoSize=false;
        optionRows=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
        // Grouping by Top / 34: tool rows at 0 and 6 form row 0, 34 and 40 row 1, 68 and 74 row 2,
        // 103–108 row 3, 143–149 row 4, 181 row 5, 217 row 6, 253 row 7, 287 and 291 row 8; each
        // row then runs left to right.
        Control[] controls=config.Controls.Cast<Control>().OrderBy(c=>c.Top/34).ThenBy(c=>c.Left).ToArray();
        config.Controls.Clear(); config.Controls.Add(optionRows);
        foreach(var group in controls.GroupBy(c=>c.Top/34))
        {   FlowLayoutPanel r=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Margin=new Padding(0,2,0,2)};
            foreach(Control c in group){c.Dock=DockStyle.None;c.Anchor=AnchorStyles.Top|AnchorStyles.Left;c.Margin=new Padding(3,4,8,4);r.Controls.Add(c);}
            optionRows.Controls.Add(r);
        }
        lowVision.Text="Low vision: large bold text and high contrast"; lowVision.AccessibleName="Low vision accessibility mode";
        sources.AccessibleName="Movie source files in playback order"; images.AccessibleName="Completed disc images";
        ff.AccessibleName="FFmpeg executable path"; vcd.AccessibleName="VCDImager executable path"; burn.AccessibleName="ImgBurn executable path"; destination.AccessibleName="Output folder";
        audio.AccessibleName="Audio stream number"; customRate.AccessibleName="XVCD video bitrate in kilobits per second"; standard.AccessibleName="PAL or NTSC television standard";
        cdSize.AccessibleName="Blank CD capacity"; outputFormat.AccessibleName="Output format"; subtitleTracks.AccessibleName="Subtitle track to burn into picture"; discCount.AccessibleName="Number of discs for maximum bitrate";
        maxRate.Text="Maximum bitrate per disc (VCD switches to XVCD)"; oneCD.Text="Fit whole movie on one disc (selected MPEG-1 / MPEG-2 format)";
        // New labels, same order, so SelectedProfile and the index tests still match.
        outputFormat.Items.Clear(); outputFormat.Items.AddRange(new object[]{"VCD • MPEG-1 standard","SVCD • MPEG-2","XVCD • MPEG-1 custom"}); outputFormat.SelectedIndex=0;
        useAdvanced.Text="Use advanced XVCD / SVCD parameters";
        Button parameters=new Button{Text="Encoding parameters…",AutoSize=true};
        parameters.Click+=delegate{
            if(outputFormat.SelectedIndex==0){MessageBox.Show("Choose XVCD (MPEG-1) or SVCD (MPEG-2) to edit encoding parameters.");return;}
            string identity=SelectedProfile+":"+standard.SelectedIndex;
            // Stored options are reused only for the same profile and standard; otherwise the
            // dialog starts from that combination's defaults.
            EncodingOptions options=advancedIdentity==identity && advancedOptions!=null?advancedOptions:EncodingOptions.Defaults(standard.SelectedIndex==1,SelectedProfile);
            // On OK the options and identity are stored before useAdvanced is checked, so its
            // handler finds a match and keeps them.
            using(EncodingDialog dialog=new EncodingDialog(options,lowVision.Checked)){if(dialog.ShowDialog(this)==DialogResult.OK){advancedOptions=dialog.Options;advancedIdentity=identity;useAdvanced.Checked=true;}}
        };
        // Both start disabled because VCD, index 0, is selected.
        AddOptionRow(useAdvanced,parameters); parameters.Enabled=useAdvanced.Enabled=false;
        // Runs after the constructor's handler for the same event, so this Enabled value wins;
        // SVCD gets 2040 kb/s, XVCD 1800, and any format change turns advanced mode off.
        outputFormat.SelectedIndexChanged+=delegate{parameters.Enabled=useAdvanced.Enabled=outputFormat.SelectedIndex>0;useAdvanced.Checked=false;customRate.Value=outputFormat.SelectedIndex==1?2040:1800;customRate.Enabled=outputFormat.SelectedIndex>0 && !oneCD.Checked && !maxRate.Checked;};
        // Advanced options belong to one TV standard, so changing it turns them off.
        standard.SelectedIndexChanged+=delegate{useAdvanced.Checked=false;};
        // Checking with no matching options loads defaults: options edited as "XVCD:0", then PAL
        // selected and the box rechecked, gives "XVCD:1" and fresh defaults.
        useAdvanced.CheckedChanged+=delegate{if(useAdvanced.Checked && (advancedOptions==null || advancedIdentity!=SelectedProfile+":"+standard.SelectedIndex)){advancedOptions=EncodingOptions.Defaults(standard.SelectedIndex==1,SelectedProfile);advancedIdentity=SelectedProfile+":"+standard.SelectedIndex;}customRate.Enabled=outputFormat.SelectedIndex>0 && !oneCD.Checked && !maxRate.Checked && !useAdvanced.Checked;};
        // One to twenty discs, default two.
        discCount.Minimum=1;discCount.Maximum=20;discCount.Value=2;discCount.Width=90;
        accessibilityBar.Controls.Add(lowVision);
        AddOptionRow(maxRate,new Label{Text="Automatic disc count",AutoSize=true},discCount);
        AddOptionRow(new Label{Text="80-minute CD = typical 700 MB blank. Bitrate is limited to 2500 kb/s with space reserved for audio and authoring.",AutoSize=true});
        manualBreaks.Text="Use my chosen disc breaks";Button editBreaks=new Button{Text="Preview / choose breaks…",AutoSize=true};editBreaks.Click+=async delegate{await EditBreaks();};AddOptionRow(manualBreaks,editBreaks);
        // Fade length 0.1–10 seconds in 0.1 steps, default 1.
        fadeBreaks.Text="Fade picture and sound out / in at disc breaks";fadeDuration.Minimum=0.1M;fadeDuration.Maximum=10;fadeDuration.DecimalPlaces=1;fadeDuration.Increment=0.1M;fadeDuration.Value=1;fadeDuration.Width=90;fadeDuration.AccessibleName="Disc-break fade duration in seconds";AddOptionRow(fadeBreaks,new Label{Text="Seconds per fade",AutoSize=true},fadeDuration);
        blackBefore.Text="Black screen before video on every disc";blackAfter.Text="Black screen after video / fade on every disc";
        // Both black screens allow 0.1–120 seconds in 0.1 steps, default 4.
        foreach(NumericUpDown n in new NumericUpDown[]{beforeSeconds,afterSeconds}){n.Minimum=0.1M;n.Maximum=120;n.DecimalPlaces=1;n.Increment=0.1M;n.Value=4;n.Width=90;}beforeSeconds.AccessibleName="Opening black screen seconds";afterSeconds.AccessibleName="Ending black screen seconds";
        AddOptionRow(blackBefore,new Label{Text="Seconds",AutoSize=true},beforeSeconds);AddOptionRow(blackAfter,new Label{Text="Seconds",AutoSize=true},afterSeconds);
        // The first entry is a default SubtitleChoice; ScanSubtitles puts a fresh one back at
        // index 0.
        subtitleTracks.DropDownStyle=ComboBoxStyle.DropDownList;subtitleTracks.Width=440;subtitleTracks.Items.Add(new SubtitleChoice());subtitleTracks.SelectedIndex=0;
        Button scan=new Button{Text="Scan subtitle tracks",AutoSize=true};scan.Click+=async delegate{await ScanSubtitles();};
        // A file entry carries FilePath, which lets Create skip the scan check.
        Button manual=new Button{Text="Browse subtitle file…",AutoSize=true};manual.Click+=delegate{using(OpenFileDialog dialog=new OpenFileDialog{Filter="Text subtitles|*.srt;*.ass;*.ssa;*.vtt;*.sub|All files|*.*"}){if(dialog.ShowDialog(this)==DialogResult.OK){SubtitleChoice choice=new SubtitleChoice{FilePath=dialog.FileName,Description="File: "+Path.GetFileName(dialog.FileName)};subtitleTracks.Items.Add(choice);subtitleTracks.SelectedItem=choice;}}};
        AddOptionRow(new Label{Text="Burn subtitles into picture",AutoSize=true},subtitleTracks,scan,manual);
        AddOptionRow(new Label{Text="Subtitles require one assembled movie file. Manual breaks use the full playback order. Preview shows the source picture without subtitle burn-in.",AutoSize=true});
        // Maximum rate and one-CD exclude each other, and the disc count is editable only with
        // maximum rate and no manual breaks.
        maxRate.CheckedChanged+=delegate{if(maxRate.Checked)oneCD.Checked=false;discCount.Enabled=maxRate.Checked && !manualBreaks.Checked;customRate.Enabled=outputFormat.SelectedIndex>0 && !oneCD.Checked && !maxRate.Checked && !useAdvanced.Checked;};
        // One-CD also clears manual breaks, since that mode plans no cuts.
        oneCD.CheckedChanged+=delegate{if(oneCD.Checked){maxRate.Checked=false;manualBreaks.Checked=false;}};
        manualBreaks.CheckedChanged+=delegate{if(manualBreaks.Checked)oneCD.Checked=false;discCount.Enabled=maxRate.Checked && !manualBreaks.Checked;};
        // Disc count starts disabled because maximum rate starts unchecked.
        discCount.Enabled=false;
        // Restore the accessibility preference and repeat layout once the window is visible.
        try{lowVision.Checked=File.Exists(visionSettings) && File.ReadAllText(visionSettings).Trim()=="1";}catch(IOException){}catch(UnauthorizedAccessException){}
        // Attached after the initial read, so loading does not rewrite the file; each toggle
        // restyles and saves "1" or "0", ignoring write errors.
        lowVision.CheckedChanged+=delegate{ApplyMovieStyle();try{Directory.CreateDirectory(Path.GetDirectoryName(visionSettings));File.WriteAllText(visionSettings,lowVision.Checked?"1":"0");}catch(IOException){}catch(UnauthorizedAccessException){}};
        // Layout repeats on every resize and once when the window is first shown, when real sizes
        // are known.
        scroll.Resize+=delegate{LayoutMovieRows();};Shown+=delegate{LayoutMovieRows();};ApplyMovieStyle();
    }
    /// <summary>
    /// Appends a wrapping row after the regrouped rows, so rows appear in call order.
    /// </summary>
    void AddOptionRow(params Control[] controls) { FlowLayoutPanel row=new FlowLayoutPanel{AutoSize=true,WrapContents=true,Margin=new Padding(0,2,0,2)}; row.Controls.AddRange(controls); optionRows.Controls.Add(row); }
    /// <summary>
    /// Low vision uses 15 pt bold, otherwise 10 pt regular; layout is suspended while restyling,
    /// and a second LayoutMovieRows is posted because some sizes settle only after the pending
    /// layout pass.
    /// </summary>
    void ApplyMovieStyle() { SuspendLayout(); movieRoot.SuspendLayout(); Font=new System.Drawing.Font("Segoe UI",lowVision.Checked?15f:10f,lowVision.Checked?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular); StyleMovieControls(this); LayoutMovieRows(); movieRoot.ResumeLayout(true); ResumeLayout(true); if(IsHandleCreated)BeginInvoke((Action)delegate{if(IsDisposed)return;LayoutMovieRows();}); }
    /// <summary>
    /// Recurses through every descendant; later tests override earlier ones for the status label,
    /// log and credit label, and any non-panel control without an AccessibleName gets its Text as
    /// one.
    /// </summary>
    void StyleMovieControls(Control parent) { foreach(Control c in parent.Controls) { c.Font=Font; c.ForeColor=lowVision.Checked?System.Drawing.Color.White:System.Drawing.Color.FromArgb(20,25,35); c.BackColor=lowVision.Checked?System.Drawing.Color.Black:System.Drawing.Color.FromArgb(243,245,249); if(c is Button){c.ForeColor=lowVision.Checked?System.Drawing.Color.Yellow:System.Drawing.Color.White;c.BackColor=lowVision.Checked?System.Drawing.Color.Black:System.Drawing.Color.FromArgb(35,88,150);((Button)c).FlatStyle=FlatStyle.Flat;((Button)c).AutoSizeMode=AutoSizeMode.GrowAndShrink;} if(c is CheckBox || c is Button || c is Label){c.AutoSize=true;c.MinimumSize=new System.Drawing.Size(0,lowVision.Checked?38:28);} if(c==status){c.AutoSize=false;c.MinimumSize=System.Drawing.Size.Empty;} if(c==log){c.AutoSize=false;c.Font=new System.Drawing.Font("Consolas",lowVision.Checked?13f:9f);} if(c.Name=="creatorCredit"){c.Font=new System.Drawing.Font("Segoe UI",lowVision.Checked?11f:9f,System.Drawing.FontStyle.Regular);c.ForeColor=lowVision.Checked?System.Drawing.Color.LightGray:System.Drawing.Color.DimGray;c.MinimumSize=System.Drawing.Size.Empty;} if(c is TextBox || c is ComboBox || c is NumericUpDown){c.Height=lowVision.Checked?38:28;} if(c is ListBox){((ListBox)c).ItemHeight=lowVision.Checked?32:20;} if(String.IsNullOrEmpty(c.AccessibleName) && !(c is Panel))c.AccessibleName=c.Text; StyleMovieControls(c);} }
    /// <summary>
    /// Width example: a 1000-pixel scroll panel gives 930, a 600-pixel one the minimum 650; the
    /// table gets that plus 44 for its 22-pixel side padding, and each option row is pinned to
    /// exactly that width so its contents wrap inside it.
    /// </summary>
    void LayoutMovieRows() { if(optionRows==null)return; int available=Math.Max(650,scroll.ClientSize.Width-70); accessibilityBar.Height=lowVision.Checked?62:46; lowVision.MaximumSize=new System.Drawing.Size(Math.Max(600,ClientSize.Width-40),0); movieRoot.Width=available+44; foreach(FlowLayoutPanel row in optionRows.Controls) { row.MaximumSize=new System.Drawing.Size(available,0); row.MinimumSize=new System.Drawing.Size(available,0); foreach(Control c in row.Controls){if(c is Label||c is CheckBox)c.MaximumSize=new System.Drawing.Size(available-20,0);if(c is TextBox)c.Width=Math.Min(available-30,550);if(c is ComboBox)c.Width=Math.Min(available-30,c==subtitleTracks?480:(c==standard||c==outputFormat)?360:205);}} optionRows.PerformLayout();
        // GetControlFromPosition works because SetupMovieOptions fixed each control's cell to its
        // row.
        movieRoot.RowStyles[0].Height=lowVision.Checked?130:88;movieRoot.RowStyles[1].Height=lowVision.Checked?260:170;TableLayoutPanel sourceBox=(TableLayoutPanel)movieRoot.GetControlFromPosition(0,1);sourceBox.RowStyles[0].Height=lowVision.Checked?70:45;sourceBox.RowStyles[2].Height=lowVision.Checked?75:43;foreach(Control c in sourceBox.Controls)if(c is Label)c.MaximumSize=new System.Drawing.Size(available-20,0);
        // The donation button colours set in the constructor are replaced here on every layout
        // pass.
        TableLayoutPanel header=(TableLayoutPanel)movieRoot.GetControlFromPosition(0,0);header.ColumnStyles[3].Width=lowVision.Checked?190:150;Control titles=header.GetControlFromPosition(1,0);foreach(Control c in titles.Controls)if(c is Label){c.MaximumSize=new System.Drawing.Size(Math.Max(200,titles.Width-10),0);c.Width=Math.Max(200,titles.Width-10);}Control donate=header.GetControlFromPosition(3,0);donate.BackColor=System.Drawing.Color.FromArgb(38,185,103);donate.ForeColor=System.Drawing.Color.Black;
        Control note=movieRoot.GetControlFromPosition(0,8);foreach(Control c in note.Controls)if(c is Label)c.MaximumSize=new System.Drawing.Size(available-20,0);
        // The options row height is the sum of each row's preferred height and vertical margins
        // plus 16.
        foreach(Control row in optionRows.Controls)row.PerformLayout();movieRoot.RowStyles[2].Height=optionRows.Controls.Cast<Control>().Sum(r=>r.PreferredSize.Height+r.Margin.Vertical)+16;
        // The log row changes from percent to 180 fixed pixels so every row has a real height for
        // the total below.
        movieRoot.RowStyles[3].Height=lowVision.Checked?110:84;movieRoot.RowStyles[4].Height=lowVision.Checked?75:55;movieRoot.RowStyles[6].Height=lowVision.Checked?160:110;TableLayoutPanel completed=(TableLayoutPanel)movieRoot.GetControlFromPosition(0,6);completed.ColumnStyles[1].Width=lowVision.Checked?300:240;movieRoot.RowStyles[7].SizeType=SizeType.Absolute;movieRoot.RowStyles[7].Height=180;movieRoot.RowStyles[8].Height=lowVision.Checked?110:85;
        // In normal mode the fixed rows sum to 796 pixels plus the options height, plus 44
        // padding; this sets the table height the scroll panel scrolls over.
        movieRoot.Height=(int)movieRoot.RowStyles.Cast<RowStyle>().Sum(r=>r.Height)+movieRoot.Padding.Vertical;
    }
    /// <summary>
    /// Needs exactly one input; the probe runs on a worker without cancellation, the list is
    /// rebuilt with the default entry first, and subtitleSource records which file the tracks
    /// belong to.
    /// </summary>
    async Task ScanSubtitles() {
        if(busy)return;if(sources.Items.Count!=1){MessageBox.Show("Choose one assembled movie file to scan its subtitle tracks.");return;}
        string input=sources.Items[0].ToString(); busy=true; LockMovieInputs(true);
        try { string probe=Engine.Find("ffprobe.exe",Path.Combine(Path.GetDirectoryName(ff.Text),"ffprobe.exe")); List<SubtitleChoice> found=await Task.Run(()=>Engine.SubtitleTracks(probe,input,CancellationToken.None)); subtitleTracks.Items.Clear(); subtitleTracks.Items.Add(new SubtitleChoice()); foreach(SubtitleChoice c in found)subtitleTracks.Items.Add(c); subtitleTracks.SelectedIndex=0; subtitleSource=input; status.Text=found.Count+" subtitle track(s) found. Choose a track to burn into the picture."; }
        catch(Exception ex){MessageBox.Show(ex.Message,"Subtitle scan");}
        finally { busy=false; LockMovieInputs(false); }
    }
    /// <summary>
    /// Measures each input's duration on a worker, then opens the editor; earlier breaks are
    /// offered again only if the clip list is unchanged, and manual breaks become checked only when
    /// at least one break was chosen.
    /// </summary>
    async Task EditBreaks() {
        if(busy)return;string[] inputs=sources.Items.Cast<string>().ToArray();if(inputs.Length==0){MessageBox.Show("Add movie files first.");return;}
        string encoder=ff.Text;
        busy=true;LockMovieInputs(true);
        try { string probe=Engine.Find("ffprobe.exe",Path.Combine(Path.GetDirectoryName(encoder),"ffprobe.exe"));
            double[] durations=await Task.Run(()=>inputs.Select(p=>Engine.Duration(probe,p,Path.GetDirectoryName(p),CancellationToken.None,delegate(string s){})).ToArray());
            string key=String.Join("\n",inputs);using(BreakEditor editor=new BreakEditor(encoder,inputs,durations,key==breakSources?breakTimes:new List<double>(),lowVision.Checked)){if(editor.ShowDialog(this)==DialogResult.OK){breakTimes=editor.Breaks;breakSources=key;manualBreaks.Checked=breakTimes.Count>0;status.Text=breakTimes.Count+" manual disc break(s) selected.";}}
        } catch(Exception ex){MessageBox.Show(ex.Message,"Disc break preview");} finally {busy=false;LockMovieInputs(false);}
    }
    /// <summary>
    /// The panels stay enabled so BusyInputFilter, not a greyed-out look, blocks their input; the
    /// path boxes become read-only and the Create button shows the working state.
    /// </summary>
    void LockMovieInputs(bool locked)
    {
        // The editable output tools are protected too, not only their browse buttons.
        config.Enabled=true; actions.Enabled=true; create.Enabled=true;create.Text=locked?"Working…":"Create Video CDs";
        foreach(TextBox box in new TextBox[]{ff,vcd,burn,destination})box.ReadOnly=locked;
    }
}
