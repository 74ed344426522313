namespace EfSignalRClient
{
    // 全局鼠标移动监视：定时读取光标的屏幕位置，位置变化时触发 OnMouseMove（Windows 与 Mono 下都可运行）
    public class GlobalMouseHook
    {
        private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer();
        private Point lastPosition = Cursor.Position;

        public event Action<Point>? OnMouseMove;

        public GlobalMouseHook()
        {
            pollTimer.Interval = 100;
            pollTimer.Tick += (s, e) =>
            {
                Point position = Cursor.Position;
                if (position != lastPosition)
                {
                    lastPosition = position;
                    OnMouseMove?.Invoke(position);
                }
            };
            pollTimer.Start();
        }
    }
}
