/*
 * The form stays hidden and lives only in the tray, holding a SignalR hub connection whose
 * incoming messages are appended to an in-memory unread list, announced by a sound and a balloon,
 * and signalled by swapping between two tray icons on a timer. Hovering the tray icon opens a
 * MessageNotifyForm built from that list, and both tray MouseMove events and a global mouse hook
 * close it once the cursor has left both the icon rectangle and the popup. Hub callbacks marshal
 * to the UI thread through Invoke, so unreadMessages, unreadCount and the popup reference are only
 * touched there. Logout tears down the connection and tray, then ShowLoginForm rebuilds them
 * through the same Initialize calls the constructor uses.
 */
using System;
using System.Drawing;
using System.Media;
using System.Windows.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;

namespace EfSignalRClient
{
    public class MainForm : Form
    {
        private NotifyIcon notifyIcon = new NotifyIcon();
        private ContextMenuStrip trayMenu = new ContextMenuStrip();
        private bool isLoggedIn = true;

        /// <summary>
        /// Incremented once per OnNewMessage and zeroed by MarkAsRead and ShowLoginForm;
        /// ShowMessagePopup gates on this count rather than on unreadMessages.Count.
        /// </summary>
        private int unreadCount = 0;
        /// <summary>
        /// Guards StartIconFlash so only one flash timer runs at a time; FlashTimer_Tick does
        /// nothing while it is false.
        /// </summary>
        private bool isFlashing = false;
        /// <summary>
        /// The two frames the flash alternates between, both set by InitializeTray; FlashTimer_Tick
        /// compares notifyIcon.Icon to originalIcon by reference to decide which frame comes next.
        /// </summary>
        private Icon originalIcon;
        private Icon originalIconw;


        /// <summary>
        /// Hub URL read once in the constructor, before InitializeSignalR passes it to WithUrl;
        /// reconnects from the menu or after login reuse this same value.
        /// </summary>
        private string? _serverUrl = "";

        /// <summary>
        /// Replaced by InitializeSoundPlayer; a null value makes PlayMessageSound fall back to the
        /// system asterisk sound.
        /// </summary>
        System.Media.SoundPlayer messageSoundPlayer = new System.Media.SoundPlayer();
        /// <summary>
        /// StartIconFlash replaces this with a fresh timer for each flash cycle, and StopIconFlash
        /// disposes it and sets it to null.
        /// </summary>
        System.Windows.Forms.Timer flashTimer = new System.Windows.Forms.Timer();
        private HubConnection? _connection;

        private ConfigUrl cfgurl = new ConfigUrl();
        private HttpSendHelper helper = new HttpSendHelper(30);

        // 用于存储未读消息
        private List<UnreadMessage> unreadMessages = new List<UnreadMessage>();

        // 消息提示窗体引用
        private MessageNotifyForm? messageNotifyForm;

        // 鼠标状态
        private bool isHoveringTray = false;

        private GlobalMouseHook? _mouseHook;
        /// <summary>
        /// _serverUrl must be loaded before InitializeSignalR reads it. InitializeSignalR is async
        /// void, so the constructor does not wait for the connection and goes on to start the mouse
        /// hook while the hub is still connecting.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            this.Load += MainForm_Load;

            _serverUrl = cfgurl.LoadMUrl();
            InitializeTray();
            InitializeSoundPlayer();
            InitializeSignalR();

            this.Text = "消息助手";


            // 启动全局鼠标钩子
            StartGlobalMouseHook();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(300, 200);
            this.Text = "DORMERIO-消息助手";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Opacity 0, Visible false and ShowInTaskbar false together keep the window off screen and
        /// out of the taskbar, so the app shows only through the tray icon.
        /// </summary>
        private void MainForm_Load(object? sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Opacity = 0;
            this.Visible = false;
        }

        /// <summary>
        /// The hook's event can be raised off the UI thread, so the handler marshals through
        /// Invoke. If creating the hook throws, _mouseHook stays null and the popup is then closed
        /// only by tray MouseMove events.
        /// </summary>
        private void StartGlobalMouseHook()
        {
            try
            {
                _mouseHook = new GlobalMouseHook();
                _mouseHook.OnMouseMove += (position) =>
                {
                    // 需要在 UI 线程调用
                    this.Invoke(() => OnGlobalMouseMove(position));
                };
            }
            catch (Exception ex)
            {
            }
        }

        // 全局鼠标移动检查方法
        private void OnGlobalMouseMove(Point mousePos)
        {
            // 如果悬停在托盘区域或提示窗体上，保持窗体显示
            if (isHoveringTray && !CheckShow())
            {
                // 退出托盘区域，关闭窗口
                ClosePopup();
            }
        }

        /// <summary>
        /// The first move over the icon opens the popup through OnMouseEnterTray. Later moves,
        /// while isHoveringTray is set, close it once CheckShow reports that the cursor is on
        /// neither the icon nor the popup.
        /// </summary>
        private void NotifyIcon_MouseMove(object? sender, MouseEventArgs e)
        {
            
            if (!isHoveringTray)
            {
                OnMouseEnterTray();
            }
            else
            {
                if (!CheckShow())
                {
                    // 退出托盘区域，关闭窗口
                    ClosePopup();
                }
            }
        }

        /// <summary>
        /// isHoveringTray is only set when a popup is about to be opened; with an empty unread list
        /// it stays false, so the next move over the icon tries again.
        /// </summary>
        private void OnMouseEnterTray()
        {
            // 鼠标进入托盘区域
            if (unreadMessages.Count > 0)
            {
                // 如果窗口不存在，则显示
                if (messageNotifyForm == null || messageNotifyForm.IsDisposed)
                {
                    isHoveringTray = true;
                    ShowMessagePopup();
                }
            }
        }

        private void InitializeSoundPlayer()
        {
            try
            {
                // The sound file is looked up next to the executable; if it is missing or fails to
                // load, the player is null and PlayMessageSound uses the asterisk sound.
                string soundPath = System.IO.Path.Combine(Application.StartupPath, "newmessage.wav");
                if (System.IO.File.Exists(soundPath))
                {
                    messageSoundPlayer = new System.Media.SoundPlayer(soundPath);
                }
                else
                {
                    // 如果没有自定义声音文件，使用系统默认声音
                    messageSoundPlayer = null;
                }
            }
            catch (Exception ex)
            {
                messageSoundPlayer = null;
            }
        }

        /// <summary>
        /// Called from the constructor, the reconnect menu item and ShowLoginForm, and none of them
        /// await it. Every exception is caught here and shown as a balloon. The previous connection
        /// is disposed first, so its handlers stop delivering and messages are not received twice.
        /// </summary>
        private async void InitializeSignalR()
        {
            try
            {
                // 先停止并释放原有连接，避免重复接收消息
                if (_connection != null)
                {
                    await _connection.DisposeAsync();
                }

                _connection = new HubConnectionBuilder()
                    .WithUrl(_serverUrl)
                    .WithAutomaticReconnect()
                    .ConfigureLogging(logging =>
                    {
                        logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                    })
                    .Build();

                // Hub callbacks run off the UI thread, hence Invoke. The arguments arrive as
                // (sender, message, timestamp) and are passed on as content and sender name with
                // an empty id; the timestamp is not used.
                _connection.On<string, string, DateTime>("接收消息:", (sender, message, timestamp) =>
                {
                    this.Invoke(new Action(() =>
                    {
                        OnNewMessage(message, sender, "");
                    }));
                });

                // Each element is kept when either the rcode or the ename setting matches it. If
                // dcode is non-empty, the dname setting must also equal it. Example: setting rcode
                // "A" and element rcode "A" with dcode "" gives a message; the same element with
                // dcode "X" and dname "Y" is skipped. The content is vtext directly followed by
                // ozt.
                _connection.On<List<JsonElement>>("DatabaseInitialData", (initialMessages) =>
                {
                    this.Invoke(new Action(() =>
                    {
                        // 初始化消息列表
                        if (initialMessages != null && initialMessages.Count > 0)
                        {
                            foreach (var message in initialMessages)
                            {
                                try
                                {
                                    // GetProperty throws if a key is absent, GetString throws if
                                    // the value is not a string or null, and GetInt32 throws if id
                                    // is not a JSON number; any of these drops only this element
                                    // through the catch below.
                                    string? ename = (message.GetProperty("ename").GetString() ?? "");
                                    string? rcode = (message.GetProperty("rcode").GetString() ?? "");
                                    string? ozt = (message.GetProperty("ozt").GetString() ?? "");
                                    string? vtext = (message.GetProperty("vtext").GetString() ?? "");
                                    string? id = (message.GetProperty("id").GetInt32().ToString() ?? "");
                                    string? dcode = (message.GetProperty("dcode").GetString() ?? "");
                                    string? dname = (Properties.Settings.Default.dname);


                                    if (EfSignalRClient.Properties.Settings.Default.rcode == rcode
                                        || EfSignalRClient.Properties.Settings.Default.ename == ename)
                                    {
                                        if (dcode != "")
                                        {
                                            if (dname == dcode)
                                            {
                                                OnNewMessage((vtext + ozt), "", id);
                                            }
                                        }
                                        else
                                        {
                                            OnNewMessage((vtext + ozt), "", id);
                                        }

                                    }
                                }
                                catch
                                {
                                    continue; // 忽略错误
                                }

                            }
                        }
                    }));
                });


                _connection.On<string, DateTime>("DatabaseChanged", OnDatabaseChanged);

                // HubConnection's events expect Task-returning handlers; awaiting
                // Task.CompletedTask only satisfies that form, since the real work is the
                // synchronous Invoke.
                _connection.Reconnecting += async (error) =>
                {
                    this.Invoke(new Action(() =>
                    {
                        ShowSystemNotification("与服务器的连接已断开，正在尝试重连...");
                    }));
                    await Task.CompletedTask;
                };

                _connection.Reconnected += async (connectionId) =>
                {
                    this.Invoke(new Action(() =>
                    {
                        ShowSystemNotification("已重新连接到服务器");
                    }));
                    await Task.CompletedTask;
                };

                // The success balloon appears only after StartAsync completes. A bad URL or an
                // unreachable server instead ends in the catch, which shows the exception message.
                await _connection.StartAsync();
                ShowSystemNotification("消息助手已启动并连接到服务器");
            }
            catch (Exception ex)
            {
                ShowSystemNotification("无法连接到服务器: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from inside Invoke, so it runs on the UI thread. Each call appends to the list,
        /// plays the sound, shows a balloon and posts the id to the web server, bumps unreadCount,
        /// starts flashing, and refreshes an open popup.
        /// </summary>
        public void OnNewMessage(string messageContent, string senderName, string id)
        {
            // 将新消息添加到未读消息列表
            var message = new UnreadMessage
            {
                Id = id,
                Content = messageContent,
                Sender = senderName
            };

            // No check for duplicates is made here: a message delivered twice, for example by
            // DatabaseInitialData after a reconnect, is listed twice.
            unreadMessages.Add(message);

            // 播放提示音（在主线程中执行）
            PlayMessageSound();
            ShowMessageBalloon(messageContent, senderName, id);
            unreadCount++;
            // Has no effect if the icon is already flashing, so a burst of messages keeps a single
            // timer.
            StartIconFlash();



            // 如果提示窗体已打开，刷新显示
            if (messageNotifyForm != null && !messageNotifyForm.IsDisposed)
            {
                RefreshPopup();
            }
        }

        private void RefreshPopup()
        {
            if (messageNotifyForm != null && !messageNotifyForm.IsDisposed)
            {
                // Passes the live list, so the popup sees all messages received so far, not only
                // the newest one.
                messageNotifyForm.RefreshMessages(unreadMessages);
            }
        }

        /// <summary>
        /// Rebuilds the whole tray, so it can be called again after login. The first call disposes
        /// the instances made by the field initializers. Every previous icon, menu and item image
        /// is released before new ones are made.
        /// </summary>
        private void InitializeTray()
        {
            // 释放原有资源
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }
            foreach (ToolStripItem item in trayMenu.Items)
            {
                // ToBitmap creates a new bitmap for each item, so the old images are disposed
                // together with the menu.
                item.Image?.Dispose();
            }
            trayMenu.Dispose();

            // 创建托盘菜单
            trayMenu = new ContextMenuStrip();

            var openItem = new ToolStripMenuItem("进入系统");
            openItem.Click += OpenBrowser_Click;
            openItem.Image = System.Drawing.SystemIcons.Shield.ToBitmap();

            var connectItem = new ToolStripMenuItem("重新连接服务器");
            connectItem.Click += ConnectToServer_Click;
            connectItem.Image = System.Drawing.SystemIcons.Information.ToBitmap();

            var separator1 = new ToolStripSeparator();

            var toggleLoginItem = new ToolStripMenuItem("退出登录");
            toggleLoginItem.Click += Logout_Click;
            toggleLoginItem.Image = System.Drawing.SystemIcons.Warning.ToBitmap();

            var separator2 = new ToolStripSeparator();

            var exitItem = new ToolStripMenuItem("退出程序");
            exitItem.Click += Exit_Click;
            exitItem.Image = System.Drawing.SystemIcons.Error.ToBitmap();

            trayMenu.Items.Add(openItem);
            trayMenu.Items.Add(connectItem);
            trayMenu.Items.Add(separator1);
            trayMenu.Items.Add(toggleLoginItem);
            trayMenu.Items.Add(separator2);
            trayMenu.Items.Add(exitItem);

            // 加载图标
            try
            {
                // app.ico and appw.ico both fall back to SystemIcons.Application. If both files
                // are missing, both fields hold the same icon, and flashing then swaps between
                // identical images.
                string iconPath = System.IO.Path.Combine(Application.StartupPath, "app.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    originalIcon = new Icon(iconPath);
                }
                else
                {
                    originalIcon = System.Drawing.SystemIcons.Application;
                }
            }
            catch
            {
                originalIcon = System.Drawing.SystemIcons.Application;
            }


            try
            {
                string iconPath = System.IO.Path.Combine(Application.StartupPath, "appw.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    originalIconw = new Icon(iconPath);
                }
                else
                {
                    originalIconw = System.Drawing.SystemIcons.Application;
                }
            }
            catch
            {
                originalIconw = System.Drawing.SystemIcons.Application;
            }

            // 重新创建托盘图标
            notifyIcon = new NotifyIcon();
            // CheckShow passes this same literal to PlaceHelper.GetTrayIconLocation, so the two
            // strings have to be changed together.
            notifyIcon.Icon = originalIcon;
            notifyIcon.Text = "DORMERIO-消息助手";
            notifyIcon.Visible = true;
            notifyIcon.ContextMenuStrip = trayMenu;
            // An empty id makes OpenBrowser open the page without pointing at a particular
            // message.
            notifyIcon.DoubleClick += (s, e) => OpenBrowser("");

            // 绑定鼠标事件
            notifyIcon.MouseMove += NotifyIcon_MouseMove;

            notifyIcon.BalloonTipClicked += (s, e) => {
                var id = notifyIcon.Tag;
            };

            // 显示初始启动通知
            notifyIcon.ShowBalloonTip(2000, "DORMERIO-消息助手", "程序已启动，正在连接服务器...", ToolTipIcon.Info);
        }

        private void ShowSystemNotification(string message)
        {
            if (notifyIcon != null)
            {
                notifyIcon.ShowBalloonTip(2000, "DORMERIO-消息助手", message, ToolTipIcon.Info);
            }
        }

        private void PlayMessageSound()
        {
            try
            {
                if (messageSoundPlayer != null)
                {
                    messageSoundPlayer.Play();
                }
                else
                {
                    SystemSounds.Asterisk.Play();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Truncates to 60 characters in total: for example, 75 characters of content become the
        /// first 57 followed by "...". The id is kept in notifyIcon.Tag.
        /// </summary>
        private void ShowMessageBalloon(string content, string sender, string id)
        {
            string title = "新消息提醒";

            const int MAX_BALLOON_LENGTH = 60;
            string displayContent = content;

            if (content.Length > MAX_BALLOON_LENGTH)
            {
                displayContent = content.Substring(0, MAX_BALLOON_LENGTH - 3) + "...";
            }

            if (notifyIcon != null)
            {
                notifyIcon.Tag = id;
                notifyIcon.ShowBalloonTip(2000, title, displayContent, ToolTipIcon.Info);
            }
            // The id is appended to the LoadLUrl base and posted with a null body. For hub-pushed
            // messages the id is empty, so the query ends in "id=".
            string? webUrl = cfgurl.LoadLUrl();
            var apiUrl = webUrl + "/CbMessage/UpdateMessageTip?id=" + id;
            helper.PostObjectSync(apiUrl, null);

        }

        private void StartIconFlash()
        {
            if (isFlashing) return;

            isFlashing = true;

            // A 500 ms interval swaps the icon twice a second until StopIconFlash runs.
            flashTimer = new System.Windows.Forms.Timer();
            flashTimer.Interval = 500;
            flashTimer.Tick += FlashTimer_Tick;
            flashTimer.Start();
        }

        private void FlashTimer_Tick(object? sender, EventArgs e)
        {
            if (!isFlashing || notifyIcon == null) return;

            // This is a reference comparison, which is why InitializeTray has to assign the same
            // originalIcon instance to notifyIcon.Icon.
            if (notifyIcon.Icon == originalIcon)
            {
                notifyIcon.Icon = originalIconw;
            }
            else
            {
                notifyIcon.Icon = originalIcon;
            }
        }

        /// <summary>
        /// Also puts originalIcon back, so the tray does not stay on the appw frame when flashing
        /// stops.
        /// </summary>
        public void StopIconFlash()
        {
            if (flashTimer != null)
            {
                flashTimer.Stop();
                flashTimer.Dispose();
                flashTimer = null;
            }

            isFlashing = false;

            if (notifyIcon != null)
            {
                notifyIcon.Icon = originalIcon;
            }
        }

        /// <summary>
        /// Clears both the list and the counter, so a later hover opens nothing until new messages
        /// arrive.
        /// </summary>
        public void MarkAsRead()
        {
            unreadCount = 0;
            unreadMessages.Clear();
            StopIconFlash();

            isHoveringTray = false;
        }


        /// <summary>
        /// Only clears the hover flag; the unread list and count stay unchanged.
        /// </summary>
        public void MarkOneRead()
        {
            // 重置悬停状态
            isHoveringTray = false;
        }

        /// <summary>
        /// 关闭消息提示窗体
        /// </summary>
        private void ClosePopup()
        {
            // Clearing the reference together with the flag lets the next hover create a new popup
            // through OnMouseEnterTray.
            if (messageNotifyForm != null && !messageNotifyForm.IsDisposed)
            {
                isHoveringTray = false;
                messageNotifyForm.Close();
                messageNotifyForm = null;
            }

        }

        private void OpenBrowser_Click(object? sender, EventArgs e)
        {
            OpenBrowser("");
        }

        /// <summary>
        /// Posts the id to QueryMessage. The reply's "d" member holds a JSON string, which is
        /// parsed a second time to read sid, uabc and id. The uname and upass settings are escaped
        /// with Uri.EscapeDataString; utype, sid and nid are appended unchanged. Any failure, such
        /// as an unparsable reply or a missing key, ends in the error balloon.
        /// </summary>
        public void OpenBrowser(string id)
        {
            try
            {
                string? sid = "";
                string? utype = "";
                string? nid = "";
                string? webUrl = cfgurl.LoadLUrl();
                string? uname = EfSignalRClient.Properties.Settings.Default.Username;
                string? upass = EfSignalRClient.Properties.Settings.Default.Password;
                var content = helper.PostObjectSync(webUrl + "/CbMessage/QueryMessage?id=" + id, null);
                JObject? response = JObject.Parse(content);
                if (response != null)
                {
                    // If "d" is an empty string, sid, utype and nid stay empty and the page is
                    // still opened. If the key is missing, the ToString call throws into the
                    // catch.
                    string? data = response["d"]!.ToString();
                    if (data != "")
                    {
                        JObject? message = JObject.Parse(data);
                        if (message != null)
                        {
                            sid = message["sid"]!.ToString();
                            utype = message["uabc"]!.ToString();
                            nid = message["id"]!.ToString();
                        }
                    }
                }

                string? url = cfgurl.LoadLUrl() + "/NoticeApi.htm?uname=" + Uri.EscapeDataString(uname) + "&upass=" + Uri.EscapeDataString(upass) + "&utype=" + utype + "&sid=" + sid + "&nid=" + nid;
                // 使用 UseShellExecute = true，这会调用系统默认浏览器
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                if (notifyIcon != null)
                {
                    notifyIcon.ShowBalloonTip(3000, "打开失败", "无法打开浏览器: " + ex.Message, ToolTipIcon.Error);
                }
            }
        }

        /// <summary>
        /// Order matters: flashing and the popup stop first, then the hub connection is stopped and
        /// disposed synchronously with Wait, and the icon is hidden before the modal login dialog
        /// opens.
        /// </summary>
        private void Logout_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("确定要退出登录吗？", "确认退出",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                StopIconFlash();
                ClosePopup();

                isLoggedIn = false;

                if (_connection != null)
                {
                    _connection.StopAsync().Wait();
                    _connection.DisposeAsync().AsTask().Wait();
                }

                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }

                ShowLoginForm();
            }
        }

        /// <summary>
        /// Runs the same teardown as logout, then ends the message loop with Application.Exit
        /// instead of asking for a new login.
        /// </summary>
        private void Exit_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("确定要退出程序吗？", "确认退出",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                StopIconFlash();
                ClosePopup();

                if (_connection != null)
                {
                    _connection.StopAsync().Wait();
                    _connection.DisposeAsync().AsTask().Wait();
                }

                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }

                Application.Exit();
            }
        }

        /// <summary>
        /// OK rebuilds the tray, the sound player and the connection in the same order as the
        /// constructor. Any other result closes the application.
        /// </summary>
        private void ShowLoginForm()
        {
            LoginForm loginForm = new LoginForm();
            if (loginForm.ShowDialog() == DialogResult.OK)
            {
                isLoggedIn = true;
                unreadCount = 0;
                InitializeTray();
                InitializeSoundPlayer();
                InitializeSignalR();
                loginForm.Dispose();
            }
            else
            {
                loginForm.Dispose();
                Application.Exit();
            }
        }

        /// <summary>
        /// base.OnLoad raises the Load event, so MainForm_Load runs before the Hide call below.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Hide();
        }

        /// <summary>
        /// The connection is stopped synchronously, and exceptions from the stop and dispose calls
        /// are swallowed, so base.Dispose is still reached.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (messageSoundPlayer != null)
                    messageSoundPlayer.Dispose();
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }
                if (trayMenu != null)
                    trayMenu.Dispose();
                if (_connection != null)
                {
                    try
                    {
                        _connection.StopAsync().Wait();
                        _connection.DisposeAsync().AsTask().Wait();
                    }
                    catch { }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a new connection to the same _serverUrl after disposing the current one.
        /// </summary>
        private void ConnectToServer_Click(object? sender, EventArgs e)
        {
            InitializeSignalR();
        }

        /// <summary>
        /// Returns early when nothing is unread or a popup already exists, so repeated hovers never
        /// stack popups.
        /// </summary>
        private void ShowMessagePopup()
        {
            // 检查窗体是否应该显示
            if (unreadCount <= 0)
            {
                return;
            }

            // 如果提示窗体已经存在且可见，不需要重新创建
            if (messageNotifyForm != null && !messageNotifyForm.IsDisposed)
            {
                return;
            }

            // 创建新的提示窗体
            messageNotifyForm = new MessageNotifyForm(unreadMessages);

            // 显示窗体时传递托盘图标位置
            messageNotifyForm.ShowAtTrayIcon(notifyIcon);
        }


        /// <summary>
        /// Uses Cursor.Position in screen coordinates. It returns true if the cursor is in the tray
        /// icon rectangle or inside the bounds of a visible popup. Any exception returns false,
        /// which makes both callers close the popup.
        /// </summary>
        private bool CheckShow()
        {
            try
            {
                // 1. 检查鼠标是否在托盘图标上
                System.Drawing.Point mousePosition = System.Windows.Forms.Cursor.Position;
                Rectangle trayRect = PlaceHelper.GetTrayIconLocation("DORMERIO-消息助手");

                // 检查鼠标是否实际在托盘图标上
                if (trayRect.Contains(mousePosition))
                {
                    return true;
                }
                // 2. 检查通知窗体
                if (messageNotifyForm != null && !messageNotifyForm.IsDisposed &&
                    messageNotifyForm.Visible && messageNotifyForm.IsHandleCreated)
                {
                    // 首先检查窗体是否可见且有效
                    if (messageNotifyForm.Bounds.Contains(mousePosition))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }



        private void OnDatabaseChanged(string message, DateTime timestamp)
        {
            this.Invoke(new Action(() => {

            }));
        }


    }
}
