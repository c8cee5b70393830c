/*
 * Hides its own console, waits for the process whose ID is the first argument to end (or just
 * sleeps five seconds), replaces UUCCS.exe in its own directory with temp\UUCCS_update.exe, and
 * then starts the new UUCCS.exe. Progress goes through LogMessage to UpdateLog.txt and the
 * console. Exceptions thrown inside Main's try block are logged, not rethrown, so a failed update
 * ends without an error dialog. If deleting the old executable is refused for lack of rights, the
 * updater relaunches itself elevated and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace UUCCS_Updater
{
    class Program
    {
        // 控制台窗口相关API
        [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // 常量定义
        private const int SW_HIDE = 0;

        /// <summary>
        /// Sits beside the updater executable; because LogMessage appends, entries from every run
        /// build up in one file.
        /// </summary>
        static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateLog.txt");

        [STAThread]
        static void Main(string[] args)
        {
            // 隐藏控制台窗口
            IntPtr consoleHandle = GetConsoleWindow();
            ShowWindow(consoleHandle, SW_HIDE);

            try
            {
                LogMessage("更新程序已启动");

                // 检查参数，等待主程序关闭
                int parentProcessId = 0;
                // Only args[0] is read; a non-numeric value such as "abc" falls through to the
                // fixed five-second wait.
                if (args.Length > 0 && int.TryParse(args[0], out parentProcessId))
                {
                    WaitForProcessToExit(parentProcessId);
                }
                else
                {
                    LogMessage("没有指定主程序进程ID，等待5秒");
                    Thread.Sleep(5000);
                }

                // 执行更新
                PerformUpdate();

                // 启动更新后的主程序
                LaunchUpdatedApplication();

            }
            catch (Exception ex)
            {
                LogMessage($"更新过程中发生错误: {ex.Message}");
                LogMessage($"错误详情: {ex}");
            }
        }

        /// <summary>
        /// Escalates in stages: a 30 s wait, then CloseMainWindow with 5 s, then Kill with 5 s, so
        /// it can take about 40 s before the 2 s pause. GetProcessById throws ArgumentException
        /// when no process has that ID, which is treated as already exited. Other errors are only
        /// logged, so PerformUpdate runs in every case.
        /// </summary>
        private static void WaitForProcessToExit(int processId)
        {
            try
            {
                // 获取进程
                Process process = Process.GetProcessById(processId);
                LogMessage($"等待主程序 (PID:{processId}) 退出...");

                // 等待进程关闭，设置超时
                process.WaitForExit(30000); // 等待30秒

                if (!process.HasExited)
                {
                    LogMessage("主程序未在预期时间内退出，尝试关闭它");

                    // 尝试友好关闭
                    process.CloseMainWindow();
                    process.WaitForExit(5000);

                    if (!process.HasExited)
                    {
                        LogMessage("无法正常关闭主程序，尝试强制终止");
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }

                LogMessage("主程序已退出");
                Thread.Sleep(2000); // 确保文件锁被释放
            }
            catch (ArgumentException)
            {
                // 进程不存在，已经退出
                LogMessage($"找不到进程ID为 {processId} 的进程，可能已经退出");
            }
            catch (Exception ex)
            {
                LogMessage($"等待进程时发生错误: {ex.Message}");
            }
        }

        private static void PerformUpdate()
        {
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string tempDir = Path.Combine(currentDir, "temp");
            string mainExePath = Path.Combine(currentDir, "UUCCS.exe");
            string updateExePath = Path.Combine(tempDir, "UUCCS_update.exe");

            LogMessage($"当前目录: {currentDir}");
            LogMessage($"临时目录: {tempDir}");
            LogMessage($"主程序路径: {mainExePath}");
            LogMessage($"更新程序路径: {updateExePath}");

            // 检查源文件是否存在
            if (!File.Exists(updateExePath))
            {
                throw new FileNotFoundException("找不到更新文件", updateExePath);
            }

            // 删除旧版本，失败时重命名
            if (File.Exists(mainExePath))
            {
                try
                {
                    File.Delete(mainExePath);
                    LogMessage("已删除旧版本程序");
                }
                catch (IOException)
                {
                    // 如果删除失败，尝试重命名
                    string backupName = Path.Combine(currentDir, $"UUCCS_old_{DateTime.Now:yyyyMMddHHmmss}.exe");
                    File.Move(mainExePath, backupName);
                    LogMessage($"旧版本程序已重命名为: {backupName}");
                }
                catch (UnauthorizedAccessException)
                {
                    // 权限问题，需要管理员权限重启
                    RestartWithAdminRights();
                    // Skips the copy; on a successful elevated start RestartWithAdminRights has
                    // already ended this process.
                    return;
                }
            }

            // 复制新版本
            File.Copy(updateExePath, mainExePath);
            LogMessage("已复制更新文件到主程序位置");

            // 尝试删除更新文件
            try
            {
                File.Delete(updateExePath);
                LogMessage("已删除临时更新文件");
            }
            catch (Exception ex)
            {
                LogMessage($"无法删除临时更新文件: {ex.Message}");
                // 继续处理，不影响主要功能
            }
        }

        private static void LaunchUpdatedApplication()
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UUCCS.exe");

            if (File.Exists(exePath))
            {
                LogMessage("启动更新后的程序");
                Process.Start(exePath);
            }
            else
            {
                LogMessage("无法找到更新后的程序");
                // Caught and logged by Main, which then ends the updater.
                throw new FileNotFoundException("更新完成，但无法找到主程序", exePath);
            }
        }

        /// <summary>
        /// Starts this same executable again with the "runas" verb, which needs UseShellExecute. No
        /// arguments are passed, so the elevated copy takes the five-second wait path in Main. If
        /// the start fails, for example when elevation is declined, it is rethrown as
        /// UnauthorizedAccessException to Main; otherwise the current process exits with code 0,
        /// leaving only the elevated copy.
        /// </summary>
        private static void RestartWithAdminRights()
        {
            LogMessage("尝试以管理员权限重启更新程序");

            ProcessStartInfo psi = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                FileName = Process.GetCurrentProcess().MainModule.FileName,
                Verb = "runas"
            };

            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                LogMessage($"无法以管理员权限重启: {ex.Message}");
                throw new UnauthorizedAccessException("需要管理员权限才能完成更新", ex);
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Timestamps to the millisecond. File write errors are swallowed so logging can never stop
        /// an update; the console line is still written even though the window is hidden.
        /// </summary>
        private static void LogMessage(string message)
        {
            string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            try
            {
                File.AppendAllText(LogFilePath, logMessage + Environment.NewLine);
            }
            catch { /* 忽略日志写入错误 */ }

            Console.WriteLine(logMessage);
        }
    }
}
