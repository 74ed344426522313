namespace EfSignalRClient
{
    // 登录对话框：用户名与密码保存在用户设置中
    public class LoginForm : Form
    {
        private readonly TextBox usernameBox = new TextBox();
        private readonly TextBox passwordBox = new TextBox();

        public LoginForm()
        {
            this.Text = "消息助手登录";
            this.ClientSize = new Size(270, 130);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            usernameBox.SetBounds(80, 20, 165, 23);
            usernameBox.Text = Properties.Settings.Default.Username;
            passwordBox.SetBounds(80, 55, 165, 23);
            passwordBox.PasswordChar = '*';
            passwordBox.Text = Properties.Settings.Default.Password;

            var loginButton = new Button();
            loginButton.Text = "登录";
            loginButton.SetBounds(80, 92, 75, 26);
            loginButton.Click += LoginButton_Click;

            var cancelButton = new Button();
            cancelButton.Text = "取消";
            cancelButton.SetBounds(170, 92, 75, 26);
            cancelButton.DialogResult = DialogResult.Cancel;

            var usernameLabel = new Label();
            usernameLabel.Text = "用户名";
            usernameLabel.SetBounds(20, 23, 55, 20);
            var passwordLabel = new Label();
            passwordLabel.Text = "密码";
            passwordLabel.SetBounds(20, 58, 55, 20);

            this.AcceptButton = loginButton;
            this.CancelButton = cancelButton;
            this.Controls.AddRange(new Control[] { usernameLabel, usernameBox, passwordLabel, passwordBox, loginButton, cancelButton });
        }

        private void LoginButton_Click(object? sender, EventArgs e)
        {
            if (usernameBox.Text.Trim() == "")
            {
                MessageBox.Show("请输入用户名", "登录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Properties.Settings.Default.Username = usernameBox.Text.Trim();
            Properties.Settings.Default.Password = passwordBox.Text;
            Properties.Settings.Default.Save();
            this.DialogResult = DialogResult.OK;
        }
    }
}
