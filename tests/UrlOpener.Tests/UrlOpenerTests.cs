/*
 * Runs the built UrlOpener.exe under mono as a child process and checks what it launches. Each
 * test seeds registry keys for one console user, writes shell-script recorders into a fresh
 * temporary folder placed first on PATH, runs the exe, then reads back the arguments a recorder
 * saved. The constructor creates an X socket file for a random display number, owned by uid 65534,
 * and Dispose removes it and the folder. ClearRegistry runs in both, so each test starts without
 * the keys the previous one wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace UrlOpener.Tests
{
    /// <summary>
    /// Starts the built UrlOpener.exe under mono, with the stand-ins of stubs/ and a temporary
    /// folder ahead on PATH whose recording programs show what it started. Under Mono the
    /// registry that these tests write is the store that the exe reads.
    /// </summary>
    public class UrlOpenerTests : IDisposable
    {
        /// <summary>
        /// The Progid value under this key names the class whose open command gives the browser;
        /// tests write it under UserSid's hive.
        /// </summary>
        const string UserChoicePath = "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice";
        const string TestProgId = "UrlOpenerTestHTML";
        // The stand-in's console user owns the display's socket: here nobody, not the service.
        const string UserSid = "S-1-22-1-65534";

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes; this folder is the working directory
        /// and first PATH entry of every run.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The display number names the socket file /tmp/.X11-unix/X&lt;n&gt; and the DISPLAY value
        /// ":&lt;n&gt;".
        /// </summary>
        readonly int display = new Random().Next(100, 30000);

        public UrlOpenerTests()
        {
            Directory.CreateDirectory(folder);
            // CreateDirectory succeeds when the directory already exists.
            Directory.CreateDirectory("/tmp/.X11-unix");
            File.WriteAllText("/tmp/.X11-unix/X" + display, "");
            // The owner 65534 matches the last part of UserSid; waiting makes sure ownership is
            // set before any test runs the exe.
            Process.Start("chown", "65534 /tmp/.X11-unix/X" + display).WaitForExit();
            ClearRegistry();
        }

        public void Dispose()
        {
            ClearRegistry();
            File.Delete("/tmp/.X11-unix/X" + display);
            Directory.Delete(folder, true);
        }

        static void ClearRegistry()
        {
            // Passing false makes a missing key no error, so clearing also works on an empty
            // registry.
            Registry.Users.DeleteSubKeyTree(UserSid, false);
            Registry.Users.DeleteSubKeyTree(UserSid + "_Classes", false);
            Registry.ClassesRoot.DeleteSubKeyTree(TestProgId, false);
            Registry.ClassesRoot.DeleteSubKeyTree("http", false);
        }

        static void SetValue(RegistryKey root, string path, string name, string value)
        {
            using (RegistryKey key = root.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>Sets CLASS\shell\open\command in the console user's own classes or in HKCR.</summary>
        static void SetCommand(bool userClasses, string className, string command)
        {
            // With userClasses true and className "http" the key is
            // Users\S-1-22-1-65534_Classes\http\shell\open\command, otherwise
            // HKCR\http\shell\open\command; the command goes in the default, unnamed value.
            SetValue(userClasses ? Registry.Users : Registry.ClassesRoot, (userClasses ? UserSid + "_Classes\\" : "") + className + "\\shell\\open\\command", "", command);
        }

        static string Setting(string name)
        {
            // Single throws when the key is absent or appears twice.
            return typeof(UrlOpenerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value;
        }

        /// <summary>Writes a program that records its arguments, one a line, in NAME.args.</summary>
        string WriteRecorder(string name)
        {
            string path = Path.Combine(folder, name);
            // The script writes NAME.tmp and then renames it, so ReadRecorded, which waits for
            // NAME.args to appear, does not read a half-written file.
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        string ReadRecorded(string name)
        {
            string path = Path.Combine(folder, name + ".args");
            // Polls up to 100 times at 100 ms, about ten seconds; if the file is still absent,
            // ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            // printf ends each argument with a newline, so two arguments come back as "a\nb".
            return File.ReadAllText(path).TrimEnd('\n');
        }

        /// <summary>Runs UrlOpener.exe on TARGET (none when null) from the temporary folder.</summary>
        string Run(string target, out int exitCode, bool withDisplay = true)
        {
            string arguments = "\"" + Setting("UrlOpenerExe") + "\"";
            if (target != null)
            {
                // mono reads the argument string by shell rules.
                arguments += " \"" + target.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.WorkingDirectory = folder;
            // Recorders in the folder take precedence over stubs, which take precedence over
            // system programs, so a recorder named xdg-open wins.
            start.EnvironmentVariables["PATH"] = folder + ":" + Setting("Stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Removing the inherited DISPLAY means withDisplay false gives a run with no display
            // at all.
            start.EnvironmentVariables.Remove("DISPLAY");
            if (withDisplay)
            {
                start.EnvironmentVariables["DISPLAY"] = ":" + display;
            }
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit avoids a deadlock if the pipe buffer
                // fills.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void NoArgumentPrintsUsageAndExits1()
        {
            int exitCode;
            string output = Run(null, out exitCode);
            Assert.Equal(1, exitCode);
            Assert.Contains("用法: UrlOpener.exe <url_or_file>", output);
        }

        /// <summary>
        /// The recorder gets flags chosen by the browser name, not the --single of the registered
        /// command; the opera row also expects the quote to become %22 while the backslash stays,
        /// and reads the command from the user's own classes.
        /// </summary>
        [Theory]
        [InlineData("chrome", "https://example.com/a", "--new-window\nhttps://example.com/a", false)]
        [InlineData("msedge", "https://example.com/a", "--new-window\nhttps://example.com/a", false)]
        [InlineData("firefox", "http://example.com/a", "-url\nhttp://example.com/a", false)]
        [InlineData("opera", "https://example.com/a?q=\"x\"\\", "https://example.com/a?q=%22x%22\\", true)]
        public void UrlOpensInUserChoiceBrowser(string browser, string url, string expected, bool userClasses)
        {
            string browserPath = WriteRecorder(browser);
            SetValue(Registry.Users, UserSid + "\\" + UserChoicePath, "Progid", TestProgId);
            SetCommand(userClasses, TestProgId, "\"" + browserPath + "\" --single \"%1\"");
            int exitCode;
            Run(url, out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Equal(expected, ReadRecorded(browser));
        }

        /// <summary>
        /// The second row quotes neither the path nor %1 and still expects the URL as one argument.
        /// </summary>
        [Theory]
        [InlineData("\"{0}\" \"%1\"", false)]
        [InlineData("{0} %1", false)]
        [InlineData("\"{0}\" \"%1\"", true)]
        public void UrlWithoutUserChoiceOpensWithHttpCommand(string command, bool userClasses)
        {
            SetCommand(userClasses, "http", string.Format(command, WriteRecorder("browser")));
            int exitCode;
            Run("https://example.com/a", out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Equal("https://example.com/a", ReadRecorded("browser"));
        }

        [Fact]
        public void UrlWithoutBrowserGoesToStart()
        {
            // With no UserChoice and no http command, the recorder named xdg-open receives the
            // URL, its space kept inside one argument.
            WriteRecorder("xdg-open");
            int exitCode;
            Run("https://example.com/a b", out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Equal("https://example.com/a b", ReadRecorded("xdg-open"));
        }

        [Theory]
        [InlineData("notes.txt")]
        [InlineData("no\"tes.txt")]
        public void RelativePathGoesToStartAsAbsolutePath(string target)
        {
            WriteRecorder("xdg-open");
            int exitCode;
            Run(target, out exitCode);
            Assert.Equal(0, exitCode);
            // Both rows expect folder/notes.txt, so the quote in the second target is gone and the
            // path is made absolute against the working directory.
            Assert.Equal(Path.Combine(folder, "notes.txt"), ReadRecorded("xdg-open"));
        }

        [Fact]
        public void FailuresExit2WithTheirMessage()
        {
            int exitCode;
            // Without DISPLAY no console session is found, and the run exits with 2.
            Assert.Contains("未找到活动的控制台会话", Run("https://example.com/a", out exitCode, false));
            Assert.Equal(2, exitCode);

            // The command names a file that doesn't exist, so starting it fails and error code 2
            // appears in the message.
            SetCommand(false, "http", "\"" + Path.Combine(folder, "missing") + "\" \"%1\"");
            Assert.Contains("CreateProcessAsUser 失败。错误码: 2", Run("https://example.com/a", out exitCode));
            Assert.Equal(2, exitCode);
        }
    }
}
