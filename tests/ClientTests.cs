using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EfSignalRClient.Tests
{
    // 每个测试启动新的替身服务器 (stubs/MessageServer) 和按 Program.Main 启动的托盘程序
    public sealed class ClientTests : IDisposable
    {
        private const string Url = "http://localhost:5081";
        private const string Connected = "消息助手已启动并连接到服务器";
        private readonly StringBuilder serverLog = new StringBuilder();
        private static readonly SemaphoreSlim startSignal = new SemaphoreSlim(0);
        private static readonly Thread uiThread = StartUiThread();
        private static volatile bool running;
        private Process? server;
        private MainForm form = null!;

        public ClientTests()
        {
            Properties.Settings.Default["rcode"] = "R01";
            Properties.Settings.Default["ename"] = "张三";
            Properties.Settings.Default["dname"] = "D1";
            StartServer();
        }

        public void Dispose()
        {
            if (running)
            {
                Ui(() =>
                {
                    // 同一线程上的下一个程序之前，停掉本程序的计时器
                    ((IDisposable)typeof(GlobalMouseHook).GetField("pollTimer", BindingFlags.NonPublic | BindingFlags.Instance)!
                        .GetValue(Field<GlobalMouseHook>("_mouseHook"))!).Dispose();
                    form.StopIconFlash();
                    form.Dispose();
                    Application.Exit();
                });
                Wait(() => !running);
            }
            StopServer();
        }

        [Fact]
        public void StartShowsTheTrayAndConnects()
        {
            StartProgram();
            var icon = Field<NotifyIcon>("notifyIcon");
            Assert.True(icon.Visible);
            Assert.Equal("DORMERIO-消息助手", icon.Text);
            Assert.Equal(new[] { "进入系统", "重新连接服务器", "退出登录", "退出程序" },
                Ui(() => icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray()));
            Wait(() => Balloon("DORMERIO-消息助手|" + Connected));
        }

        [Fact]
        public void UnreachableServerAtStartIsAnnounced()
        {
            StopServer();
            StartProgram(false);
            Wait(() => Balloon("DORMERIO-消息助手|无法连接到服务器: ", true));
        }

        [Fact]
        public void LiveMessageIsAnnouncedWithTextCutPastSixtyCharacters()
        {
            StartProgram();
            string sixty = new string('甲', 60);
            SendMessage("李四", sixty);
            Wait(() => Balloon("新消息提醒|" + sixty));
            SendMessage("李四", sixty + "乙");
            Wait(() => Balloon("新消息提醒|" + new string('甲', 57) + "..."));
            Assert.Equal(new[] { "|" + sixty + "|李四", "|" + sixty + "乙|李四" }, Unread().Select(m => m.Id + "|" + m.Content + "|" + m.Sender));
            Assert.Contains("POST " + Url + "/CbMessage/UpdateMessageTip?id= ", Log());
            Wait(() => Field<NotifyIcon>("notifyIcon").Icon == Field<Icon>("originalIconw"));
        }

        [Fact]
        public void PendingNoticesForThisUserComeOnConnect()
        {
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"x\",\"dcode\":\"\",\"ozt\":\"(1)\",\"vtext\":5}");
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"x\",\"dcode\":\"\",\"ozt\":\"(2)\",\"vtext\":\"按部门代码\"}");
            StoreNotice("{\"rcode\":\"R99\",\"ename\":\"张三\",\"dcode\":null,\"ozt\":\"(3)\",\"vtext\":\"按姓名\"}");
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"x\",\"dcode\":\"D1\",\"ozt\":\"(4)\",\"vtext\":\"本部门\"}");
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"x\",\"dcode\":\"D2\",\"ozt\":\"(5)\",\"vtext\":\"别的部门\"}");
            StoreNotice("{\"rcode\":\"R99\",\"ename\":\"y\",\"dcode\":\"\",\"ozt\":\"(6)\",\"vtext\":\"别人的\"}");
            StartProgram();
            Wait(() => Unread().Count == 3);
            Assert.Equal(new[] { "2|按部门代码(2)", "3|按姓名(3)", "4|本部门(4)" }, Unread().Select(m => m.Id + "|" + m.Content));
            Wait(() => string.Join(",", Notices().Select(n => (bool)n["tipped"]!)) == "False,True,True,True,False,False");
        }

        [Fact]
        public void PopupStaysOnIconOrPopupAndClosesWhenTheMouseLeaves()
        {
            StartProgram();
            SendMessage("李四", "第一条");
            SendMessage("李四", "第二条");
            Wait(() => Unread().Count == 2);
            MessageNotifyForm popup = OpenPopup();
            Assert.Equal(new[] { "李四: 第一条", "李四: 第二条" }, Items(popup));
            Cursor.Position = new Point(popup.Left + popup.Width / 2, popup.Top + popup.Height / 2);
            Thread.Sleep(500);
            Assert.False(popup.IsDisposed);
            SendMessage("王五", "第三条");
            Wait(() => Items(popup).Length == 3);
            Cursor.Position = new Point(popup.Left - 50, popup.Bottom + 50);
            Wait(() => popup.IsDisposed);
        }

        [Fact]
        public void PopupAtTheScreenEdgeStaysInsideTheWorkingAreaUnderTheCursor()
        {
            StartProgram();
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            foreach (var corner in new[] { new Point(area.Right - 3, area.Top + 3), new Point(area.Left + 3, area.Bottom - 3) })
            {
                Cursor.Position = corner;
                var popup = Ui(() =>
                {
                    var shown = new MessageNotifyForm(new List<UnreadMessage>());
                    shown.ShowAtTrayIcon(Field<NotifyIcon>("notifyIcon"));
                    return shown;
                });
                Assert.True(area.Contains(popup.Bounds), popup.Bounds.ToString());
                Assert.True(popup.Bounds.Contains(corner), popup.Bounds.ToString());
                Ui(() => popup.Close());
            }
        }

        [Fact]
        public void ClickOnAMessageOpensItAndMarksItRead()
        {
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"\",\"dcode\":\"\",\"ozt\":\"\",\"vtext\":\"第一条\",\"sid\":\"S1\",\"uabc\":\"A\"}");
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"\",\"dcode\":\"\",\"ozt\":\"\",\"vtext\":\"第二条\",\"sid\":\"S2\",\"uabc\":\"B\"}");
            StartProgram();
            Wait(() => Unread().Count == 2);
            MessageNotifyForm popup = OpenPopup();
            Ui(() =>
            {
                ListBox list = popup.Controls.OfType<ListBox>().Single();
                Rectangle item = list.GetItemRectangle(0);
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, item.X + 5, item.Y + 5, 0) });
            });
            Assert.Contains("POST " + Url + "/CbMessage/QueryMessage?id=1 ", Log());
            Assert.Equal(new[] { "第二条" }, Unread().Select(m => m.Content));
            Assert.True(popup.IsDisposed);
        }

        [Fact]
        public void MarkAllReadClearsTheListAndStopsFlashing()
        {
            StartProgram();
            SendMessage("李四", "第一条");
            Wait(() => Field<bool>("isFlashing"));
            MessageNotifyForm popup = OpenPopup();
            Ui(() => popup.Controls.OfType<Button>().Single(b => b.Text == "全部已读").PerformClick());
            Assert.Empty(Unread());
            Assert.False(Field<bool>("isFlashing"));
            Assert.Same(Field<Icon>("originalIcon"), Field<NotifyIcon>("notifyIcon").Icon);
            Assert.True(popup.IsDisposed);
        }

        [Fact]
        public void EnterSystemQueriesTheMessage()
        {
            StartProgram();
            Ui(() => MenuItem("进入系统").PerformClick());
            Assert.Contains("POST " + Url + "/CbMessage/QueryMessage?id= ", Log());
        }

        [Fact]
        public void ReconnectBringsNoticesStoredSinceThen()
        {
            StartProgram();
            StoreNotice("{\"rcode\":\"R01\",\"ename\":\"\",\"dcode\":\"\",\"ozt\":\"(财务部)\",\"vtext\":\"报表已生成\"}");
            Thread.Sleep(500);
            Assert.Empty(Unread());
            Ui(() => MenuItem("重新连接服务器").PerformClick());
            Wait(() => Unread().Count == 1 && Unread()[0].Content == "报表已生成(财务部)");
            Wait(() => (bool)Notices()[0]["tipped"]!);
            // 旧连接已停止：重连后的消息只收到一次
            SendMessage("李四", "重连后的消息");
            Wait(() => Unread().Count >= 2);
            Thread.Sleep(500);
            Assert.Equal(2, Unread().Count);
        }

        [Fact]
        public void LogoutAndLoginSavesTheUserAndCancelEndsTheProgram()
        {
            StartProgram();
            bool refused = false;
            OnDialog(f => f.Text == "确认退出", f => f.DialogResult = DialogResult.Yes);
            OnDialog(f => f is LoginForm, login =>
            {
                OnDialog(f => f.Text == "登录", box =>
                {
                    refused = login.Visible;
                    box.DialogResult = DialogResult.OK;
                });
                Login(login, "", "x");
                Login(login, "lisi", "pw123");
            });
            form.BeginInvoke(new Action(() => MenuItem("退出登录").PerformClick()));
            Wait(() => refused && Properties.Settings.Default.Username == "lisi");
            Assert.Equal("pw123", Properties.Settings.Default.Password);
            Wait(() => Field<NotifyIcon>("notifyIcon").Visible && Field<HubConnection>("_connection").State == HubConnectionState.Connected);

            OnDialog(f => f.Text == "确认退出", f => f.DialogResult = DialogResult.Yes);
            OnDialog(f => f is LoginForm, login => login.DialogResult = DialogResult.Cancel);
            form.BeginInvoke(new Action(() => MenuItem("退出登录").PerformClick()));
            Wait(() => !running);
        }

        [Fact]
        public void ExitAsksAndEndsTheProgramOnlyOnYes()
        {
            StartProgram();
            bool answered = false;
            OnDialog(f => f.Text == "确认退出", f =>
            {
                answered = true;
                f.DialogResult = DialogResult.No;
            });
            form.BeginInvoke(new Action(() => MenuItem("退出程序").PerformClick()));
            Wait(() => answered);
            Thread.Sleep(500);
            Assert.True(running);

            OnDialog(f => f.Text == "确认退出", f => f.DialogResult = DialogResult.Yes);
            form.BeginInvoke(new Action(() => MenuItem("退出程序").PerformClick()));
            Wait(() => !running);
            Assert.False(Field<NotifyIcon>("notifyIcon").Visible);
            Assert.Equal(HubConnectionState.Disconnected, Field<HubConnection>("_connection").State);
        }

        [Fact]
        public void LostConnectionIsAnnouncedAndRecovered()
        {
            StartProgram();
            StopServer();
            Wait(() => Balloon("DORMERIO-消息助手|与服务器的连接已断开，正在尝试重连..."));
            StartServer();
            Wait(() => Balloon("DORMERIO-消息助手|已重新连接到服务器"), 60);
        }

        [Fact]
        public void HttpSendHelper_FailedRequestGivesEmptyText()
        {
            StopServer();
            Assert.Equal("", new HttpSendHelper(5).PostObjectSync(Url + "/CbMessage/QueryMessage?id=1", new { id = 1 }));
        }

        // 按 Program.Main 的方式启动程序，等到连接成功（connect 为 false 时不等）
        private void StartProgram(bool connect = true)
        {
            Program.MainForm = null;
            running = true;
            startSignal.Release();
            Wait(() => Program.MainForm != null && Program.MainForm.IsHandleCreated);
            form = Program.MainForm!;
            Wait(() => !connect || Ui(() => Field<HubConnection?>("_connection")?.State == HubConnectionState.Connected));
        }

        // 所有测试的程序都在同一个 STA 线程上运行（Mono 只把退出消息送到第一个界面线程）
        private static Thread StartUiThread()
        {
            var thread = new Thread(() =>
            {
                while (true)
                {
                    startSignal.Wait();
                    typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
                    running = false;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        private void StartServer()
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/MessageServer/bin/Debug/net10.0/MessageServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.GetFullPath(dll) + "\" --urls " + Url)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server!.OutputDataReceived += (s, e) =>
            {
                lock (serverLog)
                {
                    serverLog.AppendLine(e.Data);
                }
            };
            server.BeginOutputReadLine();
            Wait(() => Log().Contains("Now listening"));
        }

        private void StopServer()
        {
            if (server != null && !server.HasExited)
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        private string Log()
        {
            lock (serverLog)
            {
                return serverLog.ToString();
            }
        }

        private static WebClient Web()
        {
            var web = new WebClient { Encoding = Encoding.UTF8 };
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            return web;
        }

        private void StoreNotice(string json) => Web().UploadString(Url + "/notices", json);

        private void SendMessage(string sender, string message) =>
            Web().UploadString(Url + "/messages?sender=" + Uri.EscapeDataString(sender) + "&message=" + Uri.EscapeDataString(message), "");

        private JArray Notices() => JArray.Parse(Web().DownloadString(Url + "/notices"));

        private T Ui<T>(Func<T> func) => (T)form.Invoke(func);

        private void Ui(Action action) => form.Invoke(action);

        private T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        private List<UnreadMessage> Unread() => Ui(() => Field<List<UnreadMessage>>("unreadMessages").ToList());

        private ToolStripItem MenuItem(string text) => Field<NotifyIcon>("notifyIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

        private string[] Items(MessageNotifyForm popup) => Ui(() => popup.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray());

        // 正在显示的托盘气球提示（Mono 中为 BalloonWindow 窗体）之一是否为 "标题|内容"（prefix 时以它开头）
        private bool Balloon(string titleAndText, bool prefix = false) => Ui(() => Application.OpenForms.Cast<Form>()
            .Where(f => f.GetType().Name == "BalloonWindow")
            .Select(f => f.GetType().GetProperty("Title")!.GetValue(f) + "|" + f.Text)
            .Any(shown => prefix ? shown.StartsWith(titleAndText) : shown == titleAndText));

        // 鼠标移到托盘图标上（托盘图标的 MouseMove），返回弹出的提示窗体
        private MessageNotifyForm OpenPopup()
        {
            Rectangle area = Screen.PrimaryScreen.Bounds;
            Cursor.Position = new Point(area.Right - 10, area.Top + 10);
            Ui(() => typeof(MainForm).GetMethod("NotifyIcon_MouseMove", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(form, new object?[] { null, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0) }));
            return Field<MessageNotifyForm>("messageNotifyForm");
        }

        // 对话框出现时（包括模态对话框）在界面线程上执行一次 act
        private void OnDialog(Func<Form, bool> match, Action<Form> act) => Ui(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (dialog != null)
                {
                    timer.Dispose();
                    act(dialog);
                }
            };
            timer.Start();
        });

        private static void Login(Form login, string username, string password)
        {
            TextBox[] boxes = login.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = username;
            boxes[1].Text = password;
            login.Controls.OfType<Button>().Single(b => b.Text == "登录").PerformClick();
        }

        private static void Wait(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
