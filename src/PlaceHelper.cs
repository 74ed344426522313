using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace EfSignalRClient
{
    // 查询托盘图标在屏幕上的位置
    public static class PlaceHelper
    {
        // 返回提示文字为 text 的托盘图标的屏幕矩形；系统外壳无法回答时（如非 Windows）返回 Rectangle.Empty
        public static Rectangle GetTrayIconLocation(string text)
        {
            try
            {
                return FindTrayButton(text);
            }
            catch (Exception)
            {
                return Rectangle.Empty;
            }
        }

        // 通过 UI 自动化在任务栏通知区域和溢出区域中查找同名按钮（没有 user32/UIAutomation 时编译此方法即出错）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Rectangle FindTrayButton(string text)
        {
            foreach (string className in new[] { "Shell_TrayWnd", "NotifyIconOverflowWindow" })
            {
                IntPtr hwnd = FindWindow(className, null);
                if (hwnd == IntPtr.Zero)
                {
                    continue;
                }
                AutomationElement button = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Descendants,
                    new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                     new PropertyCondition(AutomationElement.NameProperty, text)));
                if (button != null)
                {
                    System.Windows.Rect rect = button.Current.BoundingRectangle;
                    return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
                }
            }
            return Rectangle.Empty;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);
    }
}
