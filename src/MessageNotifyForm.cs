namespace EfSignalRClient
{
    // 未读消息提示窗体：在托盘图标旁列出未读消息
    public class MessageNotifyForm : Form
    {
        private readonly ListBox messageList = new ListBox();
        private List<UnreadMessage> messages;

        public MessageNotifyForm(List<UnreadMessage> messages)
        {
            this.messages = messages;
            this.FormBorderStyle = FormBorderStyle.None;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new Size(280, 180);

            var markAllButton = new Button();
            markAllButton.Text = "全部已读";
            markAllButton.Dock = DockStyle.Bottom;
            markAllButton.Click += (s, e) =>
            {
                Program.MainForm!.MarkAsRead();
                this.Close();
            };

            messageList.Dock = DockStyle.Fill;
            messageList.MouseClick += (s, e) => OpenMessage(messageList.IndexFromPoint(e.Location));

            this.Controls.Add(messageList);
            this.Controls.Add(markAllButton);
            RefreshMessages(messages);
        }

        public void RefreshMessages(List<UnreadMessage> messages)
        {
            this.messages = messages;
            messageList.Items.Clear();
            foreach (var message in messages)
            {
                messageList.Items.Add(message.Sender == "" ? message.Content : message.Sender + ": " + message.Content);
            }
        }

        // 显示在托盘图标旁；取不到图标位置时以光标（此时在图标上）为准，使光标落在窗体内
        public void ShowAtTrayIcon(NotifyIcon icon)
        {
            Rectangle trayRect = PlaceHelper.GetTrayIconLocation(icon.Text);
            Point anchor = trayRect.IsEmpty ? Cursor.Position
                : new Point(trayRect.Left + trayRect.Width / 2, trayRect.Top + trayRect.Height / 2);
            Rectangle area = Screen.FromPoint(anchor).WorkingArea;
            this.Left = Math.Max(area.Left, Math.Min(anchor.X - this.Width / 2, area.Right - this.Width));
            this.Top = Math.Max(area.Top, Math.Min(anchor.Y - this.Height / 2, area.Bottom - this.Height));
            this.Show();
        }

        private void OpenMessage(int index)
        {
            if (index < 0 || index >= messages.Count)
            {
                return;
            }
            UnreadMessage message = messages[index];
            Program.MainForm!.OpenBrowser(message.Id);
            messages.Remove(message);
            Program.MainForm.MarkOneRead();
            this.Close();
        }
    }
}
