using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        // Starts the built program on the board stand-in as start.sh does, as a new controller (the shipped
        // flash image, no eeprom file), reads its console (the LCD) until "RTC ..." has been shown, then
        // presses - on the Info page until it shows the program's version.
        [Fact]
        public void ProgramStartsToTheInfoPage()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string image = Path.Combine(bin, "..", "..", "..", "..", "SelroVik", "FlashDisk");
            foreach (string src in Directory.GetFiles(image, "*", SearchOption.AllDirectories))
            {
                string dst = "/FlashDisk/" + src.Substring(image.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst, true);
            }
            File.Delete("/FlashDisk/CPeeprom.dat");
            var psi = new ProcessStartInfo("mono", "SelroVik.exe") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["LANG"] = "fr_FR.UTF-8";
            using (Process p = Process.Start(psi))
            {
                bool rtc = false, info = false, pressed = false;
                DateTime end = DateTime.Now.AddSeconds(60);
                try
                {
                    string line;
                    while (!info && DateTime.Now < end && (line = p.StandardOutput.ReadLine()) != null)
                    {
                        rtc |= line.StartsWith("LCD |RTC ...");
                        info = rtc && line.Contains("V1.33c");
                        if (rtc && !pressed && !line.StartsWith("LCD |RTC ..."))
                        {
                            p.StandardInput.Write("-\n-\n-\n");
                            p.StandardInput.Flush();
                            pressed = true;
                        }
                    }
                }
                finally { p.Kill(); }
                Assert.True(info);
            }
        }
    }
}
