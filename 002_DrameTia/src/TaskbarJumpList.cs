/*
 * Registers a fixed set of taskbar jump-list tasks, each of which relaunches this executable with
 * --quick-new and a category.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SyraBex.AddinClient
{
    /// 任务栏跳转列表：右键任务栏图标即可新建文件或打开 AI 绘图，
    /// 各项以 --quick-new &lt;类别&gt; 启动本程序（已有实例时经单实例管道转交）。
    static class TaskbarJumpList
    {
        // 标题 → 新建类别（与托盘菜单同一套类别）
        static readonly string[][] Tasks =
        {
            new[] { "新建脑图", "mind_free" }, new[] { "新建流程图", "flowbase" },
            new[] { "新建 Markdown", "markdown" }, new[] { "AI 绘图", "ai" },
        };

        internal static void Install()
        {
            // 跳转列表只存在于 Windows 任务栏
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // Any failure is logged and swallowed, so the program carries on without a jump list.
            try { Apply(); }
            catch (Exception e) { ClientHost.Log("任务栏跳转列表安装失败: " + e.Message); }
        }

        // 单独成方法：WPF 程序集只在 Windows 上才加载
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Apply()
        {
            string exe = Application.ExecutablePath;
            // Recent and frequent categories are turned off, leaving only these tasks.
            var list = new System.Windows.Shell.JumpList { ShowRecentCategory = false, ShowFrequentCategory = false };
            foreach (var t in Tasks)
                list.JumpItems.Add(new System.Windows.Shell.JumpTask
                {
                    Title = t[0],
                    Arguments = "--quick-new " + t[1],
                    ApplicationPath = exe,
                    IconResourcePath = exe,
                });
            list.Apply();
        }
    }
}
