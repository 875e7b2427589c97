using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The tool runs and disc arithmetic behind the forms. File names are relative to the job folder,
/// which is the working directory of every tool run.
/// </summary>
static class Engine
{
    /// <summary>
    /// The first file that exists of: each candidate, tools\name and name in the program's folder,
    /// name in each PATH folder. Nothing found gives the bare name, which callers test with
    /// File.Exists.
    /// </summary>
    public static string Find(string name, params string[] candidates)
    {
        string home=AppDomain.CurrentDomain.BaseDirectory;
        IEnumerable<string> path=(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator).Select(p=>p.Trim('"')).Where(p=>p.Length>0).Select(p=>Path.Combine(p,name));
        return candidates.Concat(new[]{Path.Combine(home,"tools",name),Path.Combine(home,name)}).Concat(path).FirstOrDefault(File.Exists)??name;
    }
    /// <summary>
    /// Joins arguments by the Windows rules: an empty argument or one holding white space, a quote
    /// or a backslash is quoted, an inner quote becomes \" and the backslashes before a quote or
    /// the closing quote are doubled. Mono's shell-style splitting reads the same quotes.
    /// </summary>
    public static string Args(params string[] args)
    {
        return String.Join(" ",args.Select(delegate(string a){
            if(a.Length>0 && !a.Any(c=>Char.IsWhiteSpace(c)||c=='"'||c=='\''||c=='\\'))return a;
            StringBuilder quoted=new StringBuilder("\"");int slashes=0;
            foreach(char c in a){if(c=='\\'){slashes++;continue;}quoted.Append('\\',c=='"'?slashes*2+1:slashes).Append(c);slashes=0;}
            return quoted.Append('\\',slashes*2).Append('"').ToString();}));
    }
    public static string Number(double value) { return value.ToString("0.######",CultureInfo.InvariantCulture); }
    /// <summary>
    /// Runs exe in folder and hands every stdout and stderr line to report; a carriage return ends
    /// a line too, so ffmpeg's progress arrives. Cancelling kills the process.
    /// </summary>
    public static void Run(string exe, string[] args, string folder, CancellationToken token, Action<string> report)
    {
        token.ThrowIfCancellationRequested();
        ProcessStartInfo info=new ProcessStartInfo(exe,Args(args)){WorkingDirectory=folder,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        string last="";
        using(Process process=Process.Start(info))
        using(token.Register(delegate{try{if(!process.HasExited)process.Kill();}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}}))
        {
            Action<StreamReader> read=delegate(StreamReader reader){StringBuilder line=new StringBuilder();for(int c=reader.Read();;c=reader.Read()){if(c>=0&&c!='\r'&&c!='\n'){line.Append((char)c);continue;}if(line.Length>0){last=line.ToString();line.Clear();report(last);}if(c<0)break;}};
            Task.WaitAll(Task.Run(()=>read(process.StandardOutput)),Task.Run(()=>read(process.StandardError)));process.WaitForExit();
            token.ThrowIfCancellationRequested();
            if(process.ExitCode!=0)throw new Exception(Path.GetFileName(exe)+" failed with exit code "+process.ExitCode+": "+last);
        }
    }
    public static double Duration(string probe, string path, string folder, CancellationToken token, Action<string> report)
    {
        double seconds=0;
        Run(probe,new[]{"-v","error","-show_entries","format=duration","-of","default=noprint_wrappers=1:nokey=1",path},folder,token,delegate(string line){double value;if(Double.TryParse(line.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out value))seconds=value;else report(line);});
        if(!(seconds>0))throw new Exception("FFprobe found no duration in "+path+".");
        return seconds;
    }
    /// <summary>
    /// Turns ffmpeg's "time=" lines into a percentage of the duration, which is taken from the
    /// first "Duration:" line when it was not known (0) at the start.
    /// </summary>
    public sealed class ConversionProgress
    {
        int seconds;
        public ConversionProgress(int seconds) { this.seconds=seconds; }
        public void Observe(string line, Action<int,string> progress)
        {
            Match m=Regex.Match(line,@"Duration:\s*(\d+):(\d\d):(\d\d)");
            if(m.Success && seconds<=0)seconds=Seconds(m);
            if(!(m=Regex.Match(line,@"time=(\d+):(\d\d):(\d\d)")).Success)return;
            int done=Seconds(m);
            if(seconds<=0)progress(-1,Clock(done)+" converted");
            else{int percent=Math.Min(100,(int)(done*100L/seconds));progress(percent,percent+"% • "+Clock(done)+" of "+Clock(seconds));}
        }
        static int Seconds(Match m) { return int.Parse(m.Groups[1].Value)*3600+int.Parse(m.Groups[2].Value)*60+int.Parse(m.Groups[3].Value); }
        static string Clock(int s) { return (s/3600).ToString("00")+":"+(s/60%60).ToString("00")+":"+(s%60).ToString("00"); }
    }

    /// <summary>
    /// The format's own arguments. After -target only the stream-specific forms of the rate
    /// options and the plain -g win, and -s / -r keep a custom picture from being scaled back to
    /// the standard one.
    /// </summary>
    static string[] FormatArgs(string format, bool pal, int rate, EncodingOptions encoding)
    {
        List<string> args=new List<string>{"-target",(pal?"pal-":"ntsc-")+(format=="SVCD"?"svcd":"vcd")};
        if(format!="VCD")args.AddRange(new[]{"-b:v",rate+"k"});
        if(format=="XVCD")args.AddRange(new[]{"-minrate:v",rate+"k","-maxrate:v",rate+"k"});
        if(encoding!=null)args.AddRange(new[]{"-s",encoding.Width+"x"+encoding.Height,"-r",encoding.FrameRate,"-g",encoding.Gop.ToString(),"-b:a",encoding.AudioRate+"k","-ar",encoding.SampleRate.ToString(),"-ac",encoding.Channels.ToString()});
        return args.ToArray();
    }
    /// <summary>
    /// The picture is made square-pixel, fitted with black bars into a 16:9 (anamorphic) or 4:3
    /// display frame, then scaled to the disc frame and flagged 4:3 (or the custom aspect).
    /// </summary>
    public static string[] ConvertArgs(string input, string output, bool pal, bool tone, int track, bool anamorphic, int rate, bool compact, string format, EncodingOptions encoding)
    {
        EncodingOptions picture=encoding??EncodingOptions.Defaults(pal,format);int frame=(int)Math.Round(picture.Height*(anamorphic?16/9.0:4/3.0)/2)*2;
        string chain=(tone?"zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p,":"")
            +"scale=trunc(iw*sar/2)*2:ih,setsar=1,scale="+frame+":"+picture.Height+":force_original_aspect_ratio=decrease:force_divisible_by=2,pad="+frame+":"+picture.Height+":(ow-iw)/2:(oh-ih)/2,scale="+picture.Width+":"+picture.Height
            +",fps="+picture.FrameRate+",setdar="+picture.Aspect.Replace(':','/');
        return new[]{"-hide_banner","-nostdin","-y","-i",input,"-map","0:v:0","-map","0:a:"+track,"-vf",chain}.Concat(FormatArgs(format,pal,rate,encoding)).Concat(new[]{output}).ToArray();
    }
    /// <summary>
    /// Swaps the format's arguments for a lossless intermediate (ffv1, 16-bit PCM) at the frame
    /// rate, sample rate and channels the format would have given.
    /// </summary>
    public static string[] LosslessArgs(string[] args, bool pal, EncodingOptions encoding)
    {
        EncodingOptions target=encoding??EncodingOptions.Defaults(pal,"VCD");
        return args.Take(Array.IndexOf(args,"-target")).Concat(new[]{"-c:v","ffv1","-pix_fmt","yuv420p","-r",target.FrameRate,"-c:a","pcm_s16le","-ar",target.SampleRate.ToString(),"-ac",target.Channels.ToString(),args[args.Length-1]}).ToArray();
    }
    /// <summary>
    /// A text track (embedded or an external file) becomes subtitle-NNN.ass in the job folder, a
    /// relative name the subtitles filter reads. Bitmap tracks are overlaid instead, so give null.
    /// </summary>
    public static string PrepareSubtitle(string encoder, string input, SubtitleChoice subtitle, string work, int index, CancellationToken token, Action<string> report)
    {
        if(subtitle==null || !subtitle.Enabled || (subtitle.Stream>=0 && subtitle.Bitmap))return null;
        string name="subtitle-"+index.ToString("D3")+".ass";
        Run(encoder,subtitle.Stream>=0?new[]{"-hide_banner","-nostdin","-y","-i",input,"-map","0:s:"+subtitle.Stream,name}:new[]{"-hide_banner","-nostdin","-y","-i",subtitle.FilePath,name},work,token,report);
        return name;
    }
    public static string[] WithSubtitles(string[] args, SubtitleChoice subtitle, string prepared)
    {
        if(subtitle==null || !subtitle.Enabled)return args;
        List<string> result=args.ToList();int chain=result.IndexOf("-vf");
        if(prepared!=null)result[chain+1]="subtitles="+prepared+","+result[chain+1];
        else if(subtitle.Stream>=0 && subtitle.Bitmap){result[chain]="-filter_complex";result[chain+1]="[0:v:0][0:s:"+subtitle.Stream+"]overlay,"+result[chain+1]+"[v]";result[result.IndexOf("0:v:0")]="[v]";}
        return result.ToArray();
    }
    /// <summary>
    /// Stream is the track's place among the subtitle streams, which is what 0:s:N counts.
    /// </summary>
    public static List<SubtitleChoice> SubtitleTracks(string probe, string input, CancellationToken token)
    {
        StringBuilder json=new StringBuilder();
        Run(probe,new[]{"-v","error","-select_streams","s","-show_entries","stream=index,codec_name:stream_tags=language,title","-of","json",input},Path.GetDirectoryName(Path.GetFullPath(input)),token,line=>json.AppendLine(line));
        Dictionary<string,object> root=(Dictionary<string,object>)new JavaScriptSerializer().DeserializeObject(json.ToString());object streams;
        List<SubtitleChoice> found=new List<SubtitleChoice>();
        if(root.TryGetValue("streams",out streams))foreach(Dictionary<string,object> stream in (object[])streams)
        {
            object codec,tags,value;stream.TryGetValue("codec_name",out codec);stream.TryGetValue("tags",out tags);
            List<string> parts=new List<string>{"Track "+(found.Count+1)};
            foreach(string key in new[]{"language","title"})if(tags is Dictionary<string,object> && ((Dictionary<string,object>)tags).TryGetValue(key,out value))parts.Add(value.ToString());
            parts.Add(codec as string??"unknown");
            found.Add(new SubtitleChoice{Stream=found.Count,Codec=codec as string,Description=String.Join(" • ",parts)});
        }
        return found;
    }

    /// <summary>
    /// The raw bytes a BIN may reach: 75 sectors of 2352 bytes per second of media.
    /// </summary>
    public static long DiscCapacity(int minutes) { return minutes*60L*75*2352; }
    /// <summary>
    /// MPEG payload one disc holds: the raw capacity less VCDImager's 1200 sectors, at 2324 bytes
    /// of each 2352-byte sector (the inverse of Workshop's own size check).
    /// </summary>
    static double Payload(int minutes) { return (DiscCapacity(minutes)-2822400)/2352d*2324; }
    /// <summary>
    /// A VCD stream always runs at 75 sectors of 2324 bytes a second. SVCD and XVCD run at the video
    /// and audio rates plus 2 % for multiplexing.
    /// </summary>
    public static double VolumeSeconds(string format, int rate, int minutes, int audioRate) { return Payload(minutes)/(format=="VCD"?174300:(rate+audioRate)*125*1.02); }
    public static int MaximumRate(double seconds, int minutes, string format, EncodingOptions encoding)
    {
        int rate=Math.Min(encoding!=null?encoding.MaximumRate:2500,(int)Math.Floor(Payload(minutes)/(seconds*125*1.02))-(encoding!=null?encoding.AudioRate:224));
        if(rate<200)throw new Exception(Number(Math.Round(seconds))+" seconds of "+format+" do not fit one "+minutes+"-minute CD even at 200 kb/s. Use more discs or larger media.");
        return rate;
    }

    public sealed class DiscCut { public double Time; public string Reason; }
    /// <summary>
    /// The chosen breaks, sorted and snapped to the nearest frame; each must stand at least one
    /// second from the start, the end and the other breaks.
    /// </summary>
    public static List<DiscCut> ManualCuts(double[] requested, double total, bool pal, double fps)
    {
        double rate=fps>0?fps:(pal?25:30000/1001d);List<DiscCut> cuts=new List<DiscCut>();
        foreach(double time in requested.Select(t=>Math.Round(t*rate)/rate).OrderBy(t=>t))
        {
            if(time<1 || total-time<1 || (cuts.Count>0 && time-cuts[cuts.Count-1].Time<1))throw new Exception("The disc break at "+MovieTimeInput.Stamp(time)+" is less than one second from the start, the end or another break of the converted movie.");
            cuts.Add(new DiscCut{Time=time,Reason="manual"});
        }
        return cuts;
    }
    static double Parse(Group group) { return Double.Parse(group.Value,NumberStyles.Float,CultureInfo.InvariantCulture); }
    /// <summary>
    /// Break k is searched in the window seconds before its target (the previous break plus
    /// volumeSeconds, or total x k / count for a disc count). The cut is the middle of the latest
    /// moment both black and quiet, else quiet, else black, else the target itself.
    /// </summary>
    public static List<DiscCut> AnalyzeCuts(string encoder, string probe, string list, string work, double total, CancellationToken token, Action<string> report, Action<int,string> progress, double volumeSeconds, int window, int count)
    {
        List<DiscCut> cuts=new List<DiscCut>();double previous=0;
        for(int k=1;count>0?k<count:previous+volumeSeconds<total;k++)
        {
            double target=count>0?total*k/count:previous+volumeSeconds,from=Math.Max(previous+1,target-window),silence=-1;
            progress(count>0?k*100/count:-1,"Looking for disc break "+k+" before "+MovieTimeInput.Stamp(target)+"…");
            List<double[]> black=new List<double[]>(),quiet=new List<double[]>();
            Run(encoder,new[]{"-hide_banner","-nostdin","-ss",Number(from),"-t",Number(target-from),"-f","concat","-safe","0","-i",list,"-vf","blackdetect=d=0.1:pix_th=0.1","-af","silencedetect=n=-50dB:d=0.1","-f","null","-"},work,token,delegate(string line){
                Match m=Regex.Match(line,@"black_start:\s*([-\d.e]+)\s+black_end:\s*([-\d.e]+)");
                if(m.Success)black.Add(new[]{from+Parse(m.Groups[1]),from+Parse(m.Groups[2])});
                else if((m=Regex.Match(line,@"silence_start:\s*([-\d.e]+)")).Success)silence=Math.Max(from,from+Parse(m.Groups[1]));
                else if((m=Regex.Match(line,@"silence_end:\s*([-\d.e]+)")).Success && silence>=0){quiet.Add(new[]{silence,from+Parse(m.Groups[1])});silence=-1;}
                else report(line);});
            if(silence>=0)quiet.Add(new[]{silence,target});
            List<double[]> both=black.SelectMany(b=>quiet.Where(q=>q[0]<b[1] && b[0]<q[1]).Select(q=>new[]{Math.Max(b[0],q[0]),Math.Min(b[1],q[1])})).ToList();
            DiscCut cut=new[]{Tuple.Create(both,"black and quiet"),Tuple.Create(quiet,"quiet"),Tuple.Create(black,"black")}.Where(t=>t.Item1.Count>0)
                .Select(t=>{double[] latest=t.Item1.OrderBy(x=>x[0]).Last();return new DiscCut{Time=Math.Min(target,(latest[0]+latest[1])/2),Reason=t.Item2};}).FirstOrDefault()??new DiscCut{Time=target,Reason="no black or quiet moment; disc limit"};
            report("Disc break "+k+": "+MovieTimeInput.Stamp(cut.Time)+" ("+cut.Reason+")");
            cuts.Add(cut);previous=cut.Time;
        }
        return cuts;
    }
    static double Start(List<DiscCut> cuts, int volume) { return volume==0?0:cuts[volume-1].Time; }
    static double End(List<DiscCut> cuts, int volume, double total) { return volume<cuts.Count?cuts[volume].Time:total; }
    public static void WritePlan(string work, List<DiscCut> cuts, double total, bool compact, int rate, int minutes, Action<string> report, string format, double volumeSeconds, int audioRate)
    {
        List<string> lines=new List<string>{"Format: "+format,"Media: "+minutes+"-minute CD, "+DiscCapacity(minutes)+" bytes raw","Video: "+(format=="VCD"?1150:rate)+" kb/s"+(compact?" (computed to fit one CD)":"")+"; audio: "+audioRate+" kb/s","Seconds per disc: "+Number(Math.Round(volumeSeconds,3)),"Movie: "+Number(Math.Round(total,3))+" seconds on "+(cuts.Count+1)+" disc(s)"};
        for(int i=0;i<=cuts.Count;i++)lines.Add("Disc "+(i+1)+": "+MovieTimeInput.Stamp(Start(cuts,i))+" to "+MovieTimeInput.Stamp(End(cuts,i,total))+", length "+MovieTimeInput.Stamp(End(cuts,i,total)-Start(cuts,i))+", "+(i<cuts.Count?"break: "+cuts[i].Reason:"end of movie"));
        File.WriteAllLines(Path.Combine(work,"DISC-PLAN.txt"),lines);
        foreach(string line in lines)report(line);
    }
    /// <summary>
    /// One stream-copy run that cuts the concat list at the cut times. packetsize=2324 keeps
    /// VCDImager from padding every packet; segments.csv is what ValidateCuts reads.
    /// </summary>
    public static string[] PlannedOutputArgs(string list, List<DiscCut> cuts, bool compact, string format, int rate)
    {
        return new[]{"-hide_banner","-nostdin","-y","-f","concat","-safe","0","-i",list,"-map","0","-c","copy","-f","segment",cuts.Count>0?"-segment_times":"-segment_time",cuts.Count>0?String.Join(",",cuts.Select(c=>Number(c.Time))):"1000000",
            "-segment_format",format=="SVCD"?"svcd":"vcd","-segment_format_options","packetsize=2324","-segment_list","segments.csv","-segment_list_type","csv","-segment_start_number","1","-reset_timestamps","1",(format=="XVCD"||compact?"padded-":"disc-")+"%03d.mpg"};
    }
    public static void ValidateCuts(string work, List<DiscCut> cuts)
    {
        string[] rows=File.ReadAllLines(Path.Combine(work,"segments.csv")).Where(r=>r.Trim().Length>0).ToArray();
        if(rows.Length!=cuts.Count+1)throw new Exception("The split made "+rows.Length+" segment(s) for "+(cuts.Count+1)+" planned disc(s).");
        for(int i=1;i<rows.Length;i++){double start=Double.Parse(rows[i].Split(',')[1],CultureInfo.InvariantCulture);if(Math.Abs(start-cuts[i-1].Time)>1)throw new Exception("Disc "+(i+1)+" starts at "+Number(start)+" s instead of the planned "+Number(cuts[i-1].Time)+" s.");}
    }
    /// <summary>
    /// Copies the file sector by sector (2324 bytes), leaving out the all-zero sectors with which
    /// ffmpeg's VCD muxer holds the 1x CD rate.
    /// </summary>
    public static void RemoveEmptyPadding(string padded, string output, CancellationToken token)
    {
        byte[] sector=new byte[2324];
        using(FileStream input=File.OpenRead(padded),result=File.Create(output))
            for(int read=0,n;;read=0)
            {
                token.ThrowIfCancellationRequested();
                while(read<sector.Length && (n=input.Read(sector,read,sector.Length-read))>0)read+=n;
                if(read==0)break;
                if(Array.FindIndex(sector,0,read,b=>b!=0)>=0)result.Write(sector,0,read);
            }
    }
    /// <summary>
    /// Encodes each volume between the cuts from the intermediates of clips.txt. Picture and sound
    /// fade out before each break and in after it (never at the film's start or end), shortened to
    /// a quarter of short volumes; opening and ending seconds of silent black stand around the video.
    /// </summary>
    public static void EncodeVolumes(string encoder, string probe, string work, List<DiscCut> cuts, double total, bool pal, string format, int rate, bool computeRates, int minutes, CancellationToken token, Action<string> report, Action<int,string> progress, EncodingOptions encoding, double fades, double opening, double ending)
    {
        if(computeRates)File.WriteAllText(Path.Combine(work,"DISC-BITRATES.csv"),"Disc,Start,Seconds,Video kb/s"+Environment.NewLine);
        for(int i=0;i<=cuts.Count;i++)
        {
            token.ThrowIfCancellationRequested();
            double start=Start(cuts,i),length=End(cuts,i,total)-start,fade=Math.Min(fades,length/4);
            int volumeRate=computeRates?MaximumRate(length+opening+ending,minutes,format,encoding):rate;
            if(computeRates)File.AppendAllText(Path.Combine(work,"DISC-BITRATES.csv"),(i+1)+","+Number(start)+","+Number(length)+","+volumeRate+Environment.NewLine);
            string video="",audio="",name=(i+1).ToString("D3")+".mpg",stage="Encoding disc "+(i+1)+" / "+(cuts.Count+1)+" • ";
            if(fade>0 && i>0){video+="fade=t=in:st=0:d="+Number(fade)+",";audio+="afade=t=in:st=0:d="+Number(fade)+",";}
            if(fade>0 && i<cuts.Count){video+="fade=t=out:st="+Number(length-fade)+":d="+Number(fade)+",";audio+="afade=t=out:st="+Number(length-fade)+":d="+Number(fade)+",";}
            video+="tpad=start_duration="+Number(opening)+":stop_duration="+Number(ending)+":color=black";
            audio+="adelay=delays="+Number(opening*1000)+":all=1,apad=whole_dur="+Number(opening+length+ending);
            ConversionProgress tracker=new ConversionProgress((int)(opening+length+ending));
            Run(encoder,new[]{"-hide_banner","-nostdin","-y","-ss",Number(start),"-t",Number(length),"-f","concat","-safe","0","-i","clips.txt","-vf",video,"-af",audio}.Concat(FormatArgs(format,pal,volumeRate,encoding)).Concat(new[]{(format=="XVCD"?"padded-":"disc-")+name}).ToArray(),
                work,token,delegate(string line){report(line);tracker.Observe(line,delegate(int percent,string detail){progress(percent,stage+detail);});});
            if(format=="XVCD")RemoveEmptyPadding(Path.Combine(work,"padded-"+name),Path.Combine(work,"disc-"+name),token);
        }
    }
    public static void Author(string imager, string label, string work, CancellationToken token, Action<string> report, string format)
    {
        Run(imager,new[]{"-t",format=="SVCD"?"svcd":"vcd2","-c",label+".cue","-b",label+".bin",label+".mpg"},work,token,report);
    }
}
