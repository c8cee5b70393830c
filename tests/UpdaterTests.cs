/*
 * Runs the built updater as a child process in throwaway folders and checks what it does to the
 * files and what it writes to UpdateLog.txt. NewFolder sets up a folder with the updater files, a
 * placeholder UUCCS.exe holding "old", and optionally a shell script staged at
 * temp/UUCCS_update.exe. RunUpdater starts the copied updater there and returns the log.
 * AssertUpdated checks the swapped file, the removed staged file, the log lines and that the
 * script ran. The tests stand in for the main program with ordinary system processes whose id is
 * passed as the argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace UUCCS_Updater.Tests
{
    // Each test runs the built updater as its own process in a fresh folder, as UUCCS.exe starts it.
    [UnsupportedOSPlatform("windows")]
    public class UpdaterTests
    {
        // The new version: a script that leaves a mark beside itself when it runs.
        const string NewVersion = "#!/bin/sh\ntouch \"$(dirname \"$0\")/ran\"\n";

        static string NewFolder(bool withUpdate = true)
        {
            string dir = Directory.CreateTempSubdirectory("uuccs").FullName;
            // The updater is started from the copy in dir, so the files shipped beside it are
            // copied along with it.
            foreach (string name in new[] { "UUCCS_Updater", "UUCCS_Updater.dll", "UUCCS_Updater.runtimeconfig.json", "kernel32.dll.so", "user32.dll.so" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
            File.WriteAllText(Path.Combine(dir, "UUCCS.exe"), "old");
            if (withUpdate)
            {
                string update = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "temp")).FullName, "UUCCS_update.exe");
                File.WriteAllText(update, NewVersion);
                // The updater must be able to start the new UUCCS.exe as a program, and without
                // the execute bit the ran mark would never appear.
                File.SetUnixFileMode(update, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            return dir;
        }

        static string RunUpdater(string dir, params string[] args)
        {
            var psi = new ProcessStartInfo(Path.Combine(dir, "UUCCS_Updater"), args) { RedirectStandardOutput = true };
            using Process updater = Process.Start(psi)!;
            // Draining the redirected output before WaitForExit keeps a full pipe from blocking
            // the updater.
            updater.StandardOutput.ReadToEnd();
            updater.WaitForExit();
            Assert.Equal(0, updater.ExitCode);
            return File.ReadAllText(Path.Combine(dir, "UpdateLog.txt"));
        }

        static void AssertUpdated(string dir, string log)
        {
            Assert.Equal(NewVersion, File.ReadAllText(Path.Combine(dir, "UUCCS.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "temp", "UUCCS_update.exe")));
            Assert.Contains("已删除旧版本程序", log);
            Assert.Contains("已复制更新文件到主程序位置", log);
            Assert.Contains("已删除临时更新文件", log);
            Assert.Contains("启动更新后的程序", log);
            // The new program is started without being waited on, so the test polls for its mark
            // for up to 5000 ms.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "ran")), 5000), "the new UUCCS.exe did not run");
        }

        [Fact]
        public void Updates_after_the_main_program_exits()
        {
            string dir = NewFolder();
            using Process main = Process.Start("sleep", "2");
            string log = RunUpdater(dir, main.Id.ToString());
            Assert.Contains($"等待主程序 (PID:{main.Id}) 退出...", log);
            Assert.Contains("主程序已退出", log);
            Assert.DoesNotContain("尝试强制终止", log);
            AssertUpdated(dir, log);
        }

        [Fact]
        public void Without_a_process_id_waits_five_seconds()
        {
            string dir = NewFolder();
            var clock = Stopwatch.StartNew();
            string log = RunUpdater(dir);
            // When no id is given, the updater's fixed five-second wait sets a lower bound on the
            // elapsed time.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(5), $"updated after {clock.Elapsed}");
            Assert.Contains("没有指定主程序进程ID，等待5秒", log);
            AssertUpdated(dir, log);
        }

        [Fact]
        public void Kills_a_main_program_that_does_not_exit()
        {
            string dir = NewFolder();
            using Process main = Process.Start("sleep", "300");
            string log = RunUpdater(dir, main.Id.ToString());
            Assert.True(main.HasExited);
            Assert.Contains("主程序未在预期时间内退出，尝试关闭它", log);
            Assert.Contains("无法正常关闭主程序，尝试强制终止", log);
            AssertUpdated(dir, log);
        }

        [Fact]
        public void Missing_update_file_leaves_the_old_version()
        {
            string dir = NewFolder(withUpdate: false);
            using Process gone = Process.Start("true");
            // Waiting here makes sure the id names no live process by the time the updater looks
            // it up.
            gone.WaitForExit();
            string log = RunUpdater(dir, gone.Id.ToString());
            Assert.Contains($"找不到进程ID为 {gone.Id} 的进程，可能已经退出", log);
            Assert.Contains("更新过程中发生错误: 找不到更新文件", log);
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "UUCCS.exe")));
            Assert.DoesNotContain("启动更新后的程序", log);
        }
    }
}
