/*
 * Keeps the app to one instance through a named mutex. The first instance registers the calltuboc:
 * URL handler for the current user and shows MainView with the command-line arguments. A later
 * instance passes its first argument, the link a browser launched it with, to the running window
 * by title and shuts down. A failed registration does not stop startup; its message is kept in
 * ProtocolRegisterError.
 */
using System;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using bradelio.Utils;
using bradelio.Views;

namespace bradelio
{
    /// <summary>
    /// 启动：单实例、注册浏览器唤起协议、显示主窗口
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// 注册 calltuboc 协议失败时的原因，MainViewModel 写进日志
        /// </summary>
        public static string ProtocolRegisterError;

        /// <summary>
        /// Held in a static field so the mutex stays referenced, and so still named and owned, for
        /// as long as the process runs.
        /// </summary>
        private static Mutex instanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool createdNew;
            instanceMutex = new Mutex(true, "TeltaTia.bradelio", out createdNew);
            if (!createdNew)
            {
                // 已有实例在运行：把浏览器传来的链接交给它，自己退出
                if (e.Args.Length > 0) Note.Send(MainView.WindowTitle, e.Args[0]);
                // Shutdown does not stop this method, so the return is what keeps a second
                // instance from rewriting the registry and opening its own window.
                Shutdown();
                return;
            }
            RegisterProtocol();
            new MainView(e.Args).Show();
        }

        /// <summary>
        /// 为当前用户注册 calltuboc: 协议，浏览器的链接作为第一个参数启动本程序
        /// </summary>
        private static void RegisterProtocol()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\calltuboc"))
                using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                {
                    key.SetValue("", "URL:calltuboc Protocol");
                    key.SetValue("URL Protocol", "");
                    // The quoted %1 makes the whole link arrive as e.Args[0], even if it contains
                    // spaces.
                    command.SetValue("", "\"" + Environment.ProcessPath + "\" \"%1\"");
                }
            }
            catch (Exception ex)
            {
                ProtocolRegisterError = ex.Message;
            }
        }
    }
}
