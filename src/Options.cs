/*
 * Turns the argument list into public fields in one left-to-right pass. Each option that has a
 * value takes the next argument as that value. Plain starts true and is cleared by any option
 * other than --instance and --settings. Numbers use the invariant culture, so 1.5 means one and a
 * half on any locale. Any unknown option, missing value or bad value throws ArgumentException.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace WindowRecess
{
    // The command line. Every option but --instance and --settings is for
    // runs that are watched or tried, which is what Plain tells apart.
    public sealed class Options
    {
        public bool Plain = true;
        /// <summary>
        /// Used when --instance is not given.
        /// </summary>
        public string Instance = "main";
        public string SettingsPath, InputFile, GateFile, ExitFile, LogFile;
        /// <summary>
        /// Left at 0 when their option is absent.
        /// </summary>
        public double ExitAfter, IdleSeconds, MaxPlay;
        public bool Brave, Tidy, NoShadows, PlainBackdrop;
        /// <summary>
        /// Null unless --stage is given.
        /// </summary>
        public Rectangle? StageRect;
        public uint OnlyPid;
        public int Pace;
        public EvidenceKind? Evidence;

        // Throws ArgumentException naming the option for an unknown option or a bad value.
        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                // Reads the option's value, the next argument.
                Func<string> value = () =>
                {
                    if (++i >= args.Length) throw new ArgumentException(name + " needs a value");
                    return args[i];
                };
                if (name != "--instance" && name != "--settings") o.Plain = false;
                switch (name)
                {
                    case "--instance": o.Instance = value(); break;
                    case "--settings": o.SettingsPath = value(); break;
                    case "--input": o.InputFile = value(); break;
                    case "--gate": o.GateFile = value(); break;
                    case "--exit-file": o.ExitFile = value(); break;
                    case "--log": o.LogFile = value(); break;
                    case "--exit-after": o.ExitAfter = Number(name, value()); break;
                    case "--idle": o.IdleSeconds = Number(name, value()); break;
                    case "--max-play": o.MaxPlay = Number(name, value()); break;
                    // --pace and --pid go through Whole, so a fractional value such as 2.5 is
                    // rejected rather than rounded.
                    case "--pace": o.Pace = (int)Whole(name, value()); break;
                    case "--pid": o.OnlyPid = (uint)Whole(name, value()); break;
                    case "--brave": o.Brave = true; break;
                    case "--tidy": o.Tidy = true; break;
                    case "--no-shadows": o.NoShadows = true; break;
                    case "--plain-backdrop": o.PlainBackdrop = true; break;
                    case "--stage":
                        // "--stage 0,0,1280,1000" gives a rectangle at the origin, 1280 wide and
                        // 1000 high. Whole allows spaces around each part, so "0, 0, 1280, 1000"
                        // passed as one argument also works.
                        var p = value().Split(',');
                        if (p.Length != 4) throw new ArgumentException(name + " takes X,Y,W,H");
                        o.StageRect = new Rectangle((int)Whole(name, p[0]), (int)Whole(name, p[1]),
                            (int)Whole(name, p[2]), (int)Whole(name, p[3]));
                        break;
                    case "--evidence":
                        EvidenceKind k;
                        string v = value();
                        // Enum.TryParse also takes numbers, which no kind is named by.
                        if (!Enum.TryParse(v, out k) || !Enum.IsDefined(typeof(EvidenceKind), v))
                            throw new ArgumentException(name + ": no evidence kind " + v);
                        o.Evidence = k;
                        break;
                    default: throw new ArgumentException("unknown option " + name);
                }
            }
            return o;
        }

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent, so "1e1" gives 10.
        /// It does not accept thousands separators.
        /// </summary>
        static double Number(string name, string v)
        {
            double d;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new ArgumentException(name + ": not a number of seconds: " + v);
            return d;
        }

        /// <summary>
        /// NumberStyles.Integer accepts a sign and surrounding white space, but no decimal point.
        /// </summary>
        static long Whole(string name, string v)
        {
            long n;
            if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                throw new ArgumentException(name + ": not a whole number: " + v);
            return n;
        }
    }
}
