/*
 * Login screen: it checks that both fields are filled, hashes the password with AI.Hash and sends
 * the login and hash to VClient.GetAuthInfo. On success the pair is stored under "login" and
 * "password", which LoggingIn reads on the next start, and MainForm shows the station form. On
 * failure the returned text is shown in labelLoginError.
 */
using System;
using System.Windows.Forms;

namespace Broadcaster
{
    /* экран входа: логин и пароль */
    public class LoginForm : UserControl
    {
        protected VClient vcTalnotra;

        private System.ComponentModel.IContainer components = null;
        private Label labelTitle;
        private Label labelLogin;
        private Label labelPassword;
        private TextBox textBoxLogin;
        private TextBox textBoxPassword;
        private Button buttonLogin;
        private Label labelLoginError;
        private Label labelLoginEmpty;
        private Label labelPasswordEmpty;

        public LoginForm()
        {
            InitializeComponent();

            // Every direct child's Text goes through _T.Get, including the empty text boxes and
            // the hidden error labels.
            foreach (Control control in Controls)
                control.Text = _T.Get(control.Text);
            vcTalnotra = new VClient(Broadcaster.Properties.Settings.Default.Protocol);
        }

        public void HideErrors()
        {
            labelLoginError.Visible = false;
            labelLoginEmpty.Visible = false;
            labelPasswordEmpty.Visible = false;
        }

        /// <summary>
        /// Shows the label with whatever text it holds: the designer default or the last error set
        /// by the failure callback.
        /// </summary>
        public void ShowLoginError()
        {
            labelLoginError.Visible = true;
        }

        public void Clear()
        {
            textBoxLogin.Text = "";
            textBoxPassword.Text = "";
        }

        private void buttonLogin_Click(object sender, EventArgs e)
        {
            // Earlier messages are hidden first, so only the current problems stay visible.
            HideErrors();
            // пустое поле: показываем его ошибку и ничего не отправляем
            labelLoginEmpty.Visible = textBoxLogin.Text == "";
            labelPasswordEmpty.Visible = textBoxPassword.Text == "";
            if (labelLoginEmpty.Visible || labelPasswordEmpty.Visible)
                return;

            // Login and hash are captured before the request, so the stored values match what was
            // sent even if the fields change meanwhile.
            string strLogin = textBoxLogin.Text;
            string strHash = AI.Hash(textBoxPassword.Text);
            // The button stays disabled until one of the two callbacks re-enables it.
            buttonLogin.Enabled = false;
            vcTalnotra.GetAuthInfo(strLogin, strHash, (strResponse) =>
            {
                buttonLogin.Enabled = true;
                AI.SetLoginAndPassword(strLogin, strHash);
                AI.SetRegValue("login", strLogin);
                AI.SetRegValue("password", strHash);
                Logger.Log.Info("Login " + strLogin);
                ((MainForm)this.Parent).ShowStationForm();
                return true;
            }, (strError) =>
            {
                buttonLogin.Enabled = true;
                Logger.Log.Error("Login failed: " + strError);
                labelLoginError.Text = _T.Get(strError);
                ShowLoginError();
                return true;
            });
        }

        private void textBoxPassword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the password box runs the same handler as the button.
            if (e.KeyCode == Keys.Enter)
                buttonLogin_Click(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelLogin = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxLogin = new System.Windows.Forms.TextBox();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonLogin = new System.Windows.Forms.Button();
            this.labelLoginError = new System.Windows.Forms.Label();
            this.labelLoginEmpty = new System.Windows.Forms.Label();
            this.labelPasswordEmpty = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.labelTitle.Location = new System.Drawing.Point(317, 140);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(300, 30);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "Log in";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelLogin
            // 
            this.labelLogin.Location = new System.Drawing.Point(317, 190);
            this.labelLogin.Name = "labelLogin";
            this.labelLogin.Size = new System.Drawing.Size(300, 15);
            this.labelLogin.TabIndex = 1;
            this.labelLogin.Text = "Login";
            // 
            // textBoxLogin
            // 
            this.textBoxLogin.Location = new System.Drawing.Point(317, 208);
            this.textBoxLogin.Name = "textBoxLogin";
            this.textBoxLogin.Size = new System.Drawing.Size(300, 20);
            this.textBoxLogin.TabIndex = 2;
            // 
            // labelLoginEmpty
            // 
            this.labelLoginEmpty.ForeColor = System.Drawing.Color.DarkRed;
            this.labelLoginEmpty.Location = new System.Drawing.Point(317, 231);
            this.labelLoginEmpty.Name = "labelLoginEmpty";
            this.labelLoginEmpty.Size = new System.Drawing.Size(300, 15);
            this.labelLoginEmpty.TabIndex = 3;
            this.labelLoginEmpty.Text = "Enter your login";
            this.labelLoginEmpty.Visible = false;
            // 
            // labelPassword
            // 
            this.labelPassword.Location = new System.Drawing.Point(317, 250);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(300, 15);
            this.labelPassword.TabIndex = 4;
            this.labelPassword.Text = "Password";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(317, 268);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.Size = new System.Drawing.Size(300, 20);
            this.textBoxPassword.TabIndex = 5;
            this.textBoxPassword.UseSystemPasswordChar = true;
            this.textBoxPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxPassword_KeyDown);
            // 
            // labelPasswordEmpty
            // 
            this.labelPasswordEmpty.ForeColor = System.Drawing.Color.DarkRed;
            this.labelPasswordEmpty.Location = new System.Drawing.Point(317, 291);
            this.labelPasswordEmpty.Name = "labelPasswordEmpty";
            this.labelPasswordEmpty.Size = new System.Drawing.Size(300, 15);
            this.labelPasswordEmpty.TabIndex = 6;
            this.labelPasswordEmpty.Text = "Enter your password";
            this.labelPasswordEmpty.Visible = false;
            // 
            // buttonLogin
            // 
            this.buttonLogin.Location = new System.Drawing.Point(417, 315);
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.Size = new System.Drawing.Size(100, 28);
            this.buttonLogin.TabIndex = 7;
            this.buttonLogin.Text = "Log in";
            this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);
            // 
            // labelLoginError
            // 
            this.labelLoginError.ForeColor = System.Drawing.Color.DarkRed;
            this.labelLoginError.Location = new System.Drawing.Point(267, 352);
            this.labelLoginError.Name = "labelLoginError";
            this.labelLoginError.Size = new System.Drawing.Size(400, 30);
            this.labelLoginError.TabIndex = 8;
            this.labelLoginError.Text = "Wrong login or password";
            this.labelLoginError.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelLoginError.Visible = false;
            // 
            // LoginForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.labelLogin);
            this.Controls.Add(this.textBoxLogin);
            this.Controls.Add(this.labelLoginEmpty);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.labelPasswordEmpty);
            this.Controls.Add(this.buttonLogin);
            this.Controls.Add(this.labelLoginError);
            this.Name = "LoginForm";
            this.Size = new System.Drawing.Size(934, 581);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
