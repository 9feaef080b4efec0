/* 替身（stand-in）：Windows 的 user32.dll，Mono/Linux 上没有。
 * SyraBexAddinClient.exe.config 的 dllmap 把 user32.dll 映射到本库（libuser32stub.so，由 DrameTia.csproj 编译）。
 * 只含会中断客户端任务的调用：IsZoomed —— 主窗口在 WM_NCCALCSIZE 里调用它，且没有 try 保护。
 * X11 下窗口框架与最大化由 Mono 自己的窗口驱动管理，Win32 意义上的「最大化窗口」不存在，故如实回答否。 */
int IsZoomed(void *hWnd)
{
    (void)hWnd;
    return 0;
}
