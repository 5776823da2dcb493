/*
 * Sets the UI language, reads the arguments, then opens one LockerWindow on every connected
 * screen, all sharing the same user name.
 */
using System;
using System.Windows;

using System.Windows.Forms;

using ToolsLibraries;

namespace Lockscreen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 言語設定
            await AppUtils.SetCurrentLanguageAsync();

            // 引数を取得
            var args = AppUtils.GetArgs();
            // A missing key leaves userName null, which makes each window show the generic
            // maintenance message.
            args.TryGetValue("userName", out string userName);

            // 画面ごとにウィンドウを表示
            foreach (var screen in Screen.AllScreens)
            {
                var window = new LockerWindow(screen, userName);
                window.Show();
            }
        }
    }
}
