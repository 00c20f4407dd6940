using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SelreTra.Tests
{
    static class TestUtil
    {
        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "selretra_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string BinPath(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }

        /// <summary>Starts one of the built programs, under mono where the tests run on Mono.</summary>
        public static Process Start(string exe, string args, string workDir = null)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : BinPath(exe), (mono ? "\"" + BinPath(exe) + "\" " : "") + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workDir ?? AppDomain.CurrentDomain.BaseDirectory
            };
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static int Run(string exe, string args)
        {
            using (var p = Start(exe, args))
            {
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return p.ExitCode;
            }
        }

        /// <summary>A tetrahedron: three POLY_LOOP faces and one EDGE_LOOP face whose first edge runs reversed.</summary>
        public const string Tetra = @"ISO-10303-21;
HEADER;
FILE_NAME('a;b(c)','',(''),(''),'','','');
ENDSEC;
DATA;
#1=CARTESIAN_POINT('p1',(0.,0.,0.));
#2=CARTESIAN_POINT('p2',(10.,0.,0.));
#3=CARTESIAN_POINT('',(0.,1.E1,0.));
#4=CARTESIAN_POINT('',(0.,0.,10.));
#10=POLY_LOOP('',(#1,#2,#3));
#11=POLY_LOOP('',(#1,#2,#4));
#12=POLY_LOOP('',(#1,#3,#4));
#20=VERTEX_POINT('',#2);
#21=VERTEX_POINT('',#3);
#22=VERTEX_POINT('',#4);
#30=EDGE_CURVE('',#21,#20,#99,.T.);
#31=EDGE_CURVE('',#21,#22,#99,.T.);
#32=EDGE_CURVE('',#22,#20,#99,.T.);
#40=ORIENTED_EDGE('',*,*,#30,.F.);
#41=ORIENTED_EDGE('',*,*,#31,.T.);
#42=ORIENTED_EDGE('',*,*,#32,.T.);
#50=EDGE_LOOP('',(#40,#41,#42));
ENDSEC;
END-ISO-10303-21;
";

        /// <summary>Writes a CSV of the given rows (header first) and a STEP folder holding the named files.</summary>
        public static void WriteCsvAndSteps(string dir, string[] csvLines, params string[] stepFiles)
        {
            File.WriteAllLines(Path.Combine(dir, "items.csv"), csvLines, Encoding.UTF8);
            Directory.CreateDirectory(Path.Combine(dir, "step"));
            foreach (var f in stepFiles) File.WriteAllText(Path.Combine(dir, "step", f), Tetra);
        }
    }
}
