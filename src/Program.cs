using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // "--assets FOLDER" writes DiscWorkshop.png and DiscWorkshop.ico (the exe's icon) and exits.
        if(args.Length==2 && args[0]=="--assets"){Branding.WriteAssets(args[1]);return;}
        Application.EnableVisualStyles();Application.Run(new Workshop());
    }
}
