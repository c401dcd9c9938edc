namespace CytaNor;

partial class Form1
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
        pnlHeaderGradient = new Panel();
        lblSubtitle = new Label();
        lblTitle = new Label();
        pnlLoginCard = new Panel();
        txtEmail = new TextBox();
        txtPassword = new TextBox();
        chkRememberMe = new CheckBox();
        btnLogin = new Button();
        btnGoogleLogin = new Button();
        lblStatus = new Label();
        btnRegister = new Button();
        lblFooter = new Label();
        pnlHeaderGradient.SuspendLayout();
        pnlLoginCard.SuspendLayout();
        SuspendLayout();
        // 
        // pnlHeaderGradient
        // 
        pnlHeaderGradient.BackColor = Color.FromArgb(79, 70, 229);
        pnlHeaderGradient.Controls.Add(lblSubtitle);
        pnlHeaderGradient.Controls.Add(lblTitle);
        pnlHeaderGradient.Dock = DockStyle.Top;
        pnlHeaderGradient.Location = new Point(0, 0);
        pnlHeaderGradient.Name = "pnlHeaderGradient";
        pnlHeaderGradient.Size = new Size(480, 135);
        pnlHeaderGradient.TabIndex = 0;
        pnlHeaderGradient.Paint += PnlHeaderGradient_Paint;
        // 
        // lblTitle
        // 
        lblTitle.BackColor = Color.Transparent;
        lblTitle.Cursor = Cursors.Hand;
        lblTitle.Dock = DockStyle.Top;
        lblTitle.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        lblTitle.ForeColor = Color.White;
        lblTitle.Location = new Point(0, 0);
        lblTitle.Name = "lblTitle";
        lblTitle.Padding = new Padding(0, 22, 0, 0);
        lblTitle.Size = new Size(480, 72);
        lblTitle.TabIndex = 0;
        lblTitle.Text = "Ses Döküm Pro";
        lblTitle.TextAlign = ContentAlignment.MiddleCenter;
        lblTitle.Click += LblTitle_Click;
        lblTitle.MouseEnter += LblTitle_MouseEnter;
        lblTitle.MouseLeave += LblTitle_MouseLeave;
        // 
        // lblSubtitle
        // 
        lblSubtitle.BackColor = Color.Transparent;
        lblSubtitle.Dock = DockStyle.Bottom;
        lblSubtitle.Font = new Font("Segoe UI", 11.0F);
        lblSubtitle.ForeColor = Color.FromArgb(224, 231, 255);
        lblSubtitle.Location = new Point(0, 72);
        lblSubtitle.Name = "lblSubtitle";
        lblSubtitle.Size = new Size(480, 63);
        lblSubtitle.TabIndex = 1;
        lblSubtitle.Text = "Hesabınıza giriş yapın";
        lblSubtitle.TextAlign = ContentAlignment.TopCenter;
        // 
        // pnlLoginCard
        // 
        pnlLoginCard.BackColor = Color.White;
        pnlLoginCard.BorderStyle = BorderStyle.FixedSingle;
        pnlLoginCard.Controls.Add(lblStatus);
        pnlLoginCard.Controls.Add(btnGoogleLogin);
        pnlLoginCard.Controls.Add(btnLogin);
        pnlLoginCard.Controls.Add(chkRememberMe);
        pnlLoginCard.Controls.Add(txtPassword);
        pnlLoginCard.Controls.Add(txtEmail);
        pnlLoginCard.Location = new Point(30, 155);
        pnlLoginCard.Name = "pnlLoginCard";
        pnlLoginCard.Size = new Size(420, 350);
        pnlLoginCard.TabIndex = 1;
        // 
        // txtEmail
        // 
        txtEmail.BorderStyle = BorderStyle.FixedSingle;
        txtEmail.Font = new Font("Segoe UI", 11.5F);
        txtEmail.ForeColor = Color.FromArgb(75, 85, 99);
        txtEmail.Location = new Point(25, 26);
        txtEmail.Name = "txtEmail";
        txtEmail.Size = new Size(368, 28);
        txtEmail.TabIndex = 0;
        txtEmail.Text = EMAIL_PLACEHOLDER;
        txtEmail.Enter += TxtEmail_Enter;
        txtEmail.Leave += TxtEmail_Leave;
        txtEmail.TextChanged += TxtEmail_TextChanged;
        // 
        // txtPassword
        // 
        txtPassword.BorderStyle = BorderStyle.FixedSingle;
        txtPassword.Font = new Font("Segoe UI", 11.5F);
        txtPassword.ForeColor = Color.FromArgb(75, 85, 99);
        txtPassword.Location = new Point(25, 76);
        txtPassword.Name = "txtPassword";
        txtPassword.PasswordChar = '\0';
        txtPassword.Size = new Size(368, 28);
        txtPassword.TabIndex = 1;
        txtPassword.Text = PASSWORD_PLACEHOLDER;
        txtPassword.Enter += TxtPassword_Enter;
        txtPassword.Leave += TxtPassword_Leave;
        txtPassword.TextChanged += TxtPassword_TextChanged;
        // 
        // chkRememberMe
        // 
        chkRememberMe.AutoSize = true;
        chkRememberMe.Checked = true;
        chkRememberMe.CheckState = CheckState.Checked;
        chkRememberMe.Font = new Font("Segoe UI", 10F);
        chkRememberMe.ForeColor = Color.FromArgb(75, 85, 99);
        chkRememberMe.Location = new Point(25, 120);
        chkRememberMe.Name = "chkRememberMe";
        chkRememberMe.Size = new Size(99, 23);
        chkRememberMe.TabIndex = 2;
        chkRememberMe.Text = "Beni Hatırla";
        chkRememberMe.UseVisualStyleBackColor = true;
        // 
        // btnLogin
        // 
        btnLogin.BackColor = Color.FromArgb(79, 70, 229);
        btnLogin.Cursor = Cursors.Hand;
        btnLogin.FlatAppearance.BorderSize = 0;
        btnLogin.FlatStyle = FlatStyle.Flat;
        btnLogin.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        btnLogin.ForeColor = Color.White;
        btnLogin.Location = new Point(25, 156);
        btnLogin.Name = "btnLogin";
        btnLogin.Size = new Size(368, 48);
        btnLogin.TabIndex = 3;
        btnLogin.Text = "Giriş Yap";
        btnLogin.UseVisualStyleBackColor = false;
        btnLogin.Click += BtnLogin_Click;
        // 
        // btnGoogleLogin
        // 
        btnGoogleLogin.BackColor = Color.White;
        btnGoogleLogin.Cursor = Cursors.Hand;
        btnGoogleLogin.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        btnGoogleLogin.FlatStyle = FlatStyle.Flat;
        btnGoogleLogin.Font = new Font("Segoe UI", 10.5F);
        btnGoogleLogin.ForeColor = Color.FromArgb(30, 41, 59);
        btnGoogleLogin.Location = new Point(25, 214);
        btnGoogleLogin.Name = "btnGoogleLogin";
        btnGoogleLogin.Size = new Size(368, 42);
        btnGoogleLogin.TabIndex = 5;
        btnGoogleLogin.Text = "Google / Tarayıcı ile Giriş";
        btnGoogleLogin.UseVisualStyleBackColor = false;
        btnGoogleLogin.Click += BtnGoogleLogin_Click;
        // 
        // lblStatus
        // 
        lblStatus.Font = new Font("Segoe UI", 9.5F);
        lblStatus.ForeColor = Color.FromArgb(79, 70, 229);
        lblStatus.Location = new Point(15, 262);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(388, 78);
        lblStatus.TabIndex = 4;
        lblStatus.Text = "Lütfen giriş yapın";
        lblStatus.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // btnRegister
        // 
        btnRegister.BackColor = Color.White;
        btnRegister.Cursor = Cursors.Hand;
        btnRegister.FlatAppearance.BorderColor = Color.FromArgb(79, 70, 229);
        btnRegister.FlatStyle = FlatStyle.Flat;
        btnRegister.Font = new Font("Segoe UI", 10.5F);
        btnRegister.ForeColor = Color.FromArgb(79, 70, 229);
        btnRegister.Location = new Point(30, 522);
        btnRegister.Name = "btnRegister";
        btnRegister.Size = new Size(420, 44);
        btnRegister.TabIndex = 2;
        btnRegister.Text = "Hesabınız yok mu? Kayıt olun";
        btnRegister.UseVisualStyleBackColor = false;
        btnRegister.Click += BtnRegister_Click;
        // 
        // lblFooter
        // 
        lblFooter.Cursor = Cursors.Hand;
        lblFooter.Font = new Font("Segoe UI", 9F);
        lblFooter.ForeColor = Color.FromArgb(156, 163, 175);
        lblFooter.Location = new Point(30, 580);
        lblFooter.Name = "lblFooter";
        lblFooter.Size = new Size(420, 28);
        lblFooter.TabIndex = 3;
        lblFooter.Text = "© 2025 ValvaRio. Tüm hakları saklıdır.";
        lblFooter.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // Form1
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(248, 250, 252);
        ClientSize = new Size(480, 630);
        Controls.Add(lblFooter);
        Controls.Add(btnRegister);
        Controls.Add(pnlLoginCard);
        Controls.Add(pnlHeaderGradient);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = (Icon)resources.GetObject("$this.Icon");
        MaximizeBox = false;
        Name = "Form1";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Ses Döküm Pro";
        pnlHeaderGradient.ResumeLayout(false);
        pnlLoginCard.ResumeLayout(false);
        pnlLoginCard.PerformLayout();
        ResumeLayout(false);
    }

    #endregion

    private Panel pnlHeaderGradient;
    private Label lblTitle;
    private Label lblSubtitle;
    private Panel pnlLoginCard;
    private TextBox txtEmail;
    private TextBox txtPassword;
    private CheckBox chkRememberMe;
    private Button btnLogin;
    private Button btnGoogleLogin;
    private Label lblStatus;
    private Button btnRegister;
    private Label lblFooter;
}
