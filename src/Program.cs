/*
 * Opens a URL or file inside the interactive console user's session from a process that can query
 * that user's token, such as the LocalSystem account the code's comments mention. Main finds the
 * active console session, gets the user token with WTSQueryUserToken, builds a command line and
 * starts it with CreateProcessAsUser on the winsta0\default desktop. For http and https URLs the
 * token also feeds GetDefaultBrowserPath, which turns it into a SID through GetUserSid and reads
 * that user's registry hive to launch the browser directly. Everything else, and URLs whose
 * browser can't be found, goes through a hidden cmd /c start. The exit code is 0 on launch, 1
 * without an argument and 2 on any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Threading;

namespace UrlOpener
{
    /// <summary>
    /// All members are static, and the P/Invoke signatures and structs below must keep the exact
    /// field order and widths of the native definitions, or the marshaled calls read and write the
    /// wrong memory.
    /// </summary>
    class Program
    {
        // P/Invoke declarations for Windows APIs (x64/Unicode version)
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// SetLastError lets Main read the failure code with Marshal.GetLastWin32Error; the call
        /// fails unless the calling process holds the privilege to take another session's token.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        /// <summary>
        /// CharSet.Unicode binds this to the wide CreateProcessAsUserW entry point, which matches
        /// the Unicode STARTUPINFO and the UTF-16 desktop string placed in it.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string lpApplicationName,
            StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// TokenInformationClass is passed as a raw int, so the caller supplies the enum value
        /// itself (GetUserSid uses 1).
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

        // 结构体定义
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// lpDesktop is an IntPtr rather than a string, so the caller allocates and frees that
        /// unmanaged string itself, as Main does around CreateProcessAsUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public IntPtr lpReserved;
            public IntPtr lpDesktop;
            public IntPtr lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            private short cbReserved2;
            private IntPtr lpReserved2;
            private IntPtr hStdInput;
            private IntPtr hStdOutput;
            private IntPtr hStdError;
        }

        /// <summary>
        /// OutputEncoding is set on every call so the Chinese messages print as UTF-8; Log writes
        /// to standard output, the same stream as Main's plain Console.WriteLine calls, so most
        /// errors appear there twice.
        /// </summary>
        static void Log(string message)
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine("[UrlOpener] " + message); // 直接输出到控制台，便于调试
        }

        // 令牌所属用户的 SID 字符串，失败时返回 null
        static string GetUserSid(IntPtr hToken)
        {
            int length;
            GetTokenInformation(hToken, 1, IntPtr.Zero, 0, out length); // 1 = TokenUser，第一次调用只取所需长度
            IntPtr tokenUser = Marshal.AllocHGlobal(length);
            // If the second call fails, null is returned and GetDefaultBrowserPath skips every
            // per-user lookup; the finally frees the buffer even when SecurityIdentifier throws.
            try
            {
                // TOKEN_USER 以指向用户 SID 的指针开头
                return GetTokenInformation(hToken, 1, tokenUser, length, out length) ? new SecurityIdentifier(Marshal.ReadIntPtr(tokenUser)).Value : null;
            }
            finally
            {
                Marshal.FreeHGlobal(tokenUser);
            }
        }

        // 获取默认浏览器路径的辅助方法
        static string GetDefaultBrowserPath(IntPtr hToken)
        {
            Log("尝试从注册表获取默认浏览器路径...");
            // Any exception in the lookups is caught below and ends in a null return, which Main
            // handles the same way as a browser that was not found.
            try
            {
                // 以 LocalSystem 运行时 HKCU 是服务账户的配置单元，因此按令牌用户的 SID 读取
                // HKEY_USERS 下该用户的配置单元；用户自己的类注册 (<SID>_Classes) 优先于 HKCR
                string userSid = GetUserSid(hToken);
                // 优先查找 UserChoice 路径，因为它是用户实际选择的
                using (RegistryKey userChoiceKey = userSid == null ? null : Registry.Users.OpenSubKey(userSid + "\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
                {
                    // The key is missing when the SID is null or the user never picked a default
                    // for http; either case drops to the generic fallback below.
                    if (userChoiceKey != null)
                    {
                        string progId = userChoiceKey.GetValue("Progid") as string;
                        if (!string.IsNullOrEmpty(progId))
                        {
                            // Both candidates are opened inside one using; the ?? keeps the
                            // per-user Classes key when it exists and only then tries the
                            // machine-wide HKCR entry.
                            using (RegistryKey progIdKey = Registry.Users.OpenSubKey(userSid + "_Classes\\" + progId + "\\shell\\open\\command") ?? Registry.ClassesRoot.OpenSubKey(progId + "\\shell\\open\\command"))
                            {
                                if (progIdKey != null)
                                {
                                    string commandLine = progIdKey.GetValue("") as string;
                                    if (!string.IsNullOrEmpty(commandLine))
                                    {
                                        // For a value like "C:\Program Files\B\b.exe" --flag %1,
                                        // startQuote is 0 and endQuote is the quote after .exe, so
                                        // the text between them, C:\Program Files\B\b.exe, is
                                        // returned.
                                        int startQuote = commandLine.IndexOf('"');
                                        int endQuote = commandLine.IndexOf('"', startQuote + 1);
                                        if (startQuote >= 0 && endQuote > startQuote)
                                        {
                                            string path = commandLine.Substring(startQuote + 1, endQuote - startQuote - 1);
                                            Log("从 UserChoice 获取到默认浏览器路径: " + path);
                                            return path;
                                        }
                                        else if (startQuote == -1) // 没有引号的路径
                                        {
                                            // Without quotes the path is everything before the
                                            // first space, e.g. C:\B\b.exe %1 gives C:\B\b.exe, so
                                            // an unquoted path containing spaces is cut short.
                                            string path = commandLine.Split(new char[] { ' ' }, 2)[0];
                                            Log("从 UserChoice 获取到默认浏览器路径 (无引号): " + path);
                                            return path;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached when there is no SID, no UserChoice value, no command under the ProgId
                // or a command neither branch above could parse.
                Log("UserChoice 路径获取失败或未找到，回退到 HKEY_CLASSES_ROOT\\http。");
                // 回退到通用的 HKEY_CLASSES_ROOT\http，用户自己的类注册优先
                string genericCommand = (string)(Registry.GetValue("HKEY_USERS\\" + userSid + "_Classes\\http\\shell\\open\\command", "", null) ?? Registry.GetValue("HKEY_CLASSES_ROOT\\http\\shell\\open\\command", "", null));
                // With a null SID the per-user path becomes HKEY_USERS\_Classes\...;
                // Registry.GetValue returns null for a missing key, so the HKCR value is then
                // used.
                if (!string.IsNullOrEmpty(genericCommand))
                {
                    // Same quote parsing as the UserChoice branch, with the same unquoted and
                    // single-quote behaviour.
                    int startQuote = genericCommand.IndexOf('"');
                    int endQuote = genericCommand.IndexOf('"', startQuote + 1);
                    if (startQuote >= 0 && endQuote > startQuote)
                    {
                        string path = genericCommand.Substring(startQuote + 1, endQuote - startQuote - 1);
                        Log("从 HKEY_CLASSES_ROOT\\http 获取到默认浏览器路径: " + path);
                        return path;
                    }
                    else if (startQuote == -1) // 没有引号的路径
                    {
                        string path = genericCommand.Split(new char[] { ' ' }, 2)[0];
                        Log("从 HKEY_CLASSES_ROOT\\http 获取到默认浏览器路径 (无引号): " + path);
                        return path;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("获取默认浏览器路径时发生异常: " + ex.Message);
            }
            // Reached after an exception or when neither registry source yields a usable command.
            Log("未能获取到默认浏览器路径。");
            return null;
        }


        static int Main(string[] args)
        {
            Log("应用程序启动。");
            // The usage error returns before the try blocks, so the closing "application ended"
            // message is not logged for it.
            if (args.Length == 0)
            {
                Log("用法: UrlOpener.exe <url_or_file>");
                Console.WriteLine("用法: UrlOpener.exe <url_or_file>");
                return 1;
            }

            // Only the first argument is used; any further arguments are ignored.
            string targetToOpen = args[0];
            Log("接收到目标: " + targetToOpen);

            try
            {
                // Only the physical console session is considered, so a user connected solely
                // through a remote session is not found here.
                uint activeSessionId = WTSGetActiveConsoleSessionId();
                Log("WTSGetActiveConsoleSessionId 返回: " + activeSessionId);

                if (activeSessionId == 0xFFFFFFFF) // INVALID_SESSION_ID
                {
                    Log("错误: 未找到活动的控制台会话 (sessionId 为 0xFFFFFFFF)。这通常表示没有用户交互式登录。");
                    Console.WriteLine("错误: 未找到活动的控制台会话。");
                    return 2;
                }

                // 获取用户令牌
                IntPtr hToken;
                // On failure the token is not valid, so the function returns before the inner try
                // that would close it.
                if (!WTSQueryUserToken(activeSessionId, out hToken))
                {
                    int error = Marshal.GetLastWin32Error();
                    Log("错误: 获取用户令牌失败。Win32 错误码: " + error + "。这可能表示权限不足或没有活动的会话。");
                    Console.WriteLine("错误: 获取用户令牌失败。错误码: " + error);
                    return 2;
                }
                Log("成功获取用户令牌: " + hToken);

                // This try/finally closes the token on every path below, including the early
                // return after a failed CreateProcessAsUser.
                try
                {
                    string applicationPath;
                    string arguments;
                    // Only the direct-browser branch keeps this value; both cmd branches add
                    // CREATE_NO_WINDOW.
                    uint creationFlags = 0x00000020; // NORMAL_PRIORITY_CLASS

                    // The scheme check ignores case; anything else, including other URL schemes,
                    // is handled as a file path.
                    if (targetToOpen.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        targetToOpen.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        // 如果是URL，优先尝试直接启动默认浏览器
                        string browserPath = GetDefaultBrowserPath(hToken);
                        if (!string.IsNullOrEmpty(browserPath))
                        {
                            applicationPath = browserPath;
                            // 浏览器启动 URL 通常只需要 URL 本身作为参数
                            // 但为了强制打开新窗口，不同浏览器会有不同的参数
                            // 尝试常见参数组合
                            string quotedUrl = QuoteUrlArgument(targetToOpen);
                            // The match is a substring test on the lowercased full path, checked
                            // in order, so a path containing both "chrome" and "edge" gets the
                            // Chrome arguments.
                            if (browserPath.ToLower().Contains("chrome"))
                            {
                                arguments = "--new-window " + quotedUrl;
                                Log("检测到Chrome浏览器，使用 --new-window 参数。");
                            }
                            else if (browserPath.ToLower().Contains("edge"))
                            {
                                arguments = "--new-window " + quotedUrl; // Edge 也能识别
                                Log("检测到Edge浏览器，使用 --new-window 参数。");
                            }
                            else if (browserPath.ToLower().Contains("firefox"))
                            {
                                arguments = "-url " + quotedUrl; // Firefox 用 -url
                                Log("检测到Firefox浏览器，使用 -url 参数");
                            }
                            else
                            {
                                arguments = quotedUrl; // 其他浏览器，只用 URL
                                Log("未知浏览器类型，使用标准参数");
                            }

                            Log("尝试直接启动默认浏览器: " + applicationPath + " " + arguments);
                            Log("浏览器路径: " + browserPath);
                            Log("最终命令: " + applicationPath + " " + arguments);
                        }
                        else
                        {
                            // 如果无法获取到浏览器路径，回退到 cmd /c start，但仍然隐藏窗口
                            Log("未能获取到默认浏览器路径，回退到 cmd /c start。");
                            // In start "" target, the empty quoted string is the window title;
                            // without it start would treat the quoted target as the title and open
                            // nothing.
                            applicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                            string escapedUrl = EscapeCommandArgument(targetToOpen);
                            arguments = "/c start \"\" " + escapedUrl;
                            Log("回退命令: " + applicationPath + " " + arguments);
                            // CREATE_NO_WINDOW only hides the cmd console; the application that
                            // start opens shows its own window.
                            creationFlags = 0x08000020; // CREATE_NO_WINDOW | NORMAL_PRIORITY_CLASS
                        }
                    }
                    else
                    {
                        // 如果是文件路径，检查是否为相对路径
                        string actualTarget = targetToOpen;

                        // 检查是否为相对路径（不以盘符开头，也不是UNC路径）
                        if (!Path.IsPathRooted(targetToOpen))
                        {
                            // 转换为绝对路径
                            actualTarget = Path.GetFullPath(targetToOpen);
                            Log("目标路径是相对路径，已解析为: " + actualTarget);
                        }

                        // Path.GetFullPath above resolved a relative target against this
                        // launcher's working directory, not the user's.
                        applicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                        // Need to quote the file path for cmd.exe properly
                        string escapedPathForShellExecute = EscapeCommandArgument(actualTarget);
                        // The target goes through EscapeCommandArgument, so it reaches start as
                        // one quoted argument with its own quotes removed.
                        arguments = "/c start \"\" " + escapedPathForShellExecute;
                        Log("目标是文件。命令: " + applicationPath + " " + arguments);
                        // 保持 CREATE_NO_WINDOW，因为是文件也用 cmd /c start，旨在静默打开
                        creationFlags = 0x08000020; // CREATE_NO_WINDOW | NORMAL_PRIORITY_CLASS
                    }

                    // CreateProcessAsUser can write into the command line buffer, so it is passed
                    // as a mutable StringBuilder rather than a string. The child reads the first
                    // token of the command line as its own name, so the quoted program comes first.
                    StringBuilder sbCommandLine = new StringBuilder("\"" + applicationPath + "\" " + arguments);
                    STARTUPINFO startupInfo = new STARTUPINFO();
                    // cb must hold the marshaled size of the struct so the API knows which
                    // STARTUPINFO layout it was given.
                    startupInfo.cb = Marshal.SizeOf(startupInfo);
                    // 对于 WTS_CURRENT_SESSION，桌面应该始终是"默认" (或者更精确的用户桌面)
                    // 如果不指定，会默认到当前交互式桌面，有时可能不是子桌面，导致问题
                    startupInfo.lpDesktop = Marshal.StringToHGlobalUni("winsta0\\default");
                    // With dwFlags 0, wShowWindow is ignored and the child uses its default show
                    // state.
                    startupInfo.dwFlags = 0; // 不使用 STARTF_USESHOWWINDOW，让 CreateProcessAsUser 来控制窗口状态

                    Log("尝试调用 CreateProcessAsUser，应用程序: " + applicationPath);
                    Log("命令行: " + sbCommandLine);
                    Log("桌面: winsta0\\default");
                    Log("创建标志: " + creationFlags);

                    PROCESS_INFORMATION processInfo;
                    // lpEnvironment IntPtr.Zero gives the child this process's environment block
                    // rather than the user's, and a null lpCurrentDirectory gives it this
                    // process's current directory.
                    bool success = CreateProcessAsUser(
                        hToken,
                        applicationPath,
                        sbCommandLine,
                        IntPtr.Zero, // lpProcessAttributes
                        IntPtr.Zero, // lpThreadAttributes
                        false,       // bInheritHandles
                        creationFlags,
                        IntPtr.Zero, // lpEnvironment
                        null,        // lpCurrentDirectory (Use the launching process's current directory)
                        ref startupInfo,
                        out processInfo);

                    // This failure path frees the desktop string itself before returning, while
                    // the token is still closed by the enclosing finally.
                    if (!success)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log("错误: CreateProcessAsUser 失败。Win32 错误码: " + error + "。这是一个关键性故障。");
                        Console.WriteLine("错误: CreateProcessAsUser 失败。错误码: " + error);
                        Console.WriteLine("目标: " + targetToOpen);
                        Console.WriteLine("会话 ID: " + activeSessionId);
                        Console.WriteLine("尝试启动的应用程序: " + applicationPath);
                        Console.WriteLine("命令行参数: " + arguments);
                        Log("CreateProcessAsUser 失败详情: Target=" + targetToOpen + ", SessionID=" + activeSessionId + ", AppToRun=" + applicationPath + ", Arguments=" + arguments + ", dwCreationFlags=" + creationFlags);
                        Marshal.FreeHGlobal(startupInfo.lpDesktop);
                        return 2;
                    }

                    Log("CreateProcessAsUser 成功。进程 ID: " + processInfo.dwProcessId + ", 线程 ID: " + processInfo.dwThreadId);

                    // 给新创建的进程一点时间初始化
                    Thread.Sleep(1000);

                    // 清理句柄
                    if (startupInfo.lpDesktop != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(startupInfo.lpDesktop);
                        Log("已释放 startupInfo.lpDesktop 句柄。");
                    }
                    // Closing the process and thread handles only releases this process's
                    // references; the child keeps running after the launcher exits.
                    if (processInfo.hProcess != IntPtr.Zero)
                    {
                        CloseHandle(processInfo.hProcess);
                        Log("已关闭进程句柄。");
                    }
                    if (processInfo.hThread != IntPtr.Zero)
                    {
                        CloseHandle(processInfo.hThread);
                        Log("已关闭线程句柄。");
                    }

                    Log("成功启动进程并清理了句柄。");
                    // 我们不再等待子进程退出，而是立即返回，让父进程完成清理。
                    return 0;
                }
                finally
                {
                    // The token was only stored after WTSQueryUserToken succeeded, so this check
                    // guards against a zero handle before closing.
                    if (hToken != IntPtr.Zero)
                    {
                        CloseHandle(hToken);
                        Log("已关闭用户令牌句柄。");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from path resolution, interop or marshaling end here and give exit
                // code 2; a failure inside GetDefaultBrowserPath is already caught there and never
                // reaches this block.
                Log("未处理的异常: " + ex.ToString());
                Console.WriteLine("打开时出错: " + ex.Message);
                return 2;
            }
            finally
            {
                // Runs for every return inside the outer try, so the end message is logged for
                // exit codes 0 and 2 but not for the usage error.
                Log("应用程序结束。");
            }
        }

        private static string QuoteUrlArgument(string url)
        {
            // URL 中的双引号按百分号编码，结尾的反斜杠加倍，使整个 URL 保持为一个参数
            string encoded = url.Replace("\"", "%22");
            int trailingBackslashes = encoded.Length - encoded.TrimEnd('\\').Length;
            return "\"" + encoded + new string('\\', trailingBackslashes) + "\"";
        }

        /// <summary>
        /// Every double quote is removed, not escaped, so a"b.txt becomes "ab.txt"; the result is
        /// then wrapped in one pair of quotes so spaces in the path do not split it into separate
        /// arguments.
        /// </summary>
        private static string EscapeCommandArgument(string input)
        {
            // 去掉双引号，防止参数跳出引号注入额外的命令
            string escapedInput = input.Replace("\"", string.Empty);

            // 在整个路径两端添加双引号
            return "\"" + escapedInput + "\"";
        }
    }
}
