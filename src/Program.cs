using System;
using System.IO;
using System.Windows.Forms;

namespace WindowRecess
{
    static class Program
    {
        // Where Log appends what went wrong: beside the settings file.
        static string errorLog = Path.Combine(Path.GetTempPath(), "WindowRecess-errors.log");

        [STAThread]
        static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("WindowRecess: " + ex.Message);
                return 2;
            }
            var settings = Settings.Load(options);
            errorLog = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settings.FilePath)), "errors.log");
            string exe = Application.ExecutablePath;
            // Apply decides itself whether this is a product's first start.
            AutostartDefault.Apply(settings, AutostartDefault.RealApp(options),
                AutostartDefault.InTemp(exe, AutostartDefault.TempDirs()), Autostart.HasValue,
                () => Autostart.Set(exe, true));
            Application.Run(new TrayApp(settings, options));
            return 0;
        }

        // Never throws: the play calls it on its way out.
        public static void Log(Exception ex)
        {
            try { File.AppendAllText(errorLog, DateTime.Now.ToString("s") + " " + ex + Environment.NewLine); }
            catch (Exception) { }
        }
    }
}
