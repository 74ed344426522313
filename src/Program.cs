namespace EfSignalRClient
{
    internal static class Program
    {
        // 正在运行的主窗体（消息提示窗体通过它回调）
        public static MainForm? MainForm;

        [STAThread]
        static void Main()
        {
            // 托盘程序：主窗体不显示，只创建句柄供 Invoke 使用，消息循环运行到 Application.Exit()
            MainForm = new MainForm();
            _ = MainForm.Handle;
            Application.Run();
        }
    }
}
