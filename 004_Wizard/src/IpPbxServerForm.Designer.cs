namespace Wizard
{
    partial class IpPbxServerForm
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IpPbxServerForm));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdSave = new System.Windows.Forms.Button();
            this.gbxAccount = new System.Windows.Forms.GroupBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lblName = new System.Windows.Forms.Label();
            this.gbxServer = new System.Windows.Forms.GroupBox();
            this.cbxLoadPbxPhonebook = new System.Windows.Forms.CheckBox();
            this.txtServerAddress = new System.Windows.Forms.TextBox();
            this.lblIPAddress = new System.Windows.Forms.Label();
            this.lblHelp = new System.Windows.Forms.Label();
            this.gbxHelp = new System.Windows.Forms.GroupBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtMemNumber = new System.Windows.Forms.TextBox();
            this.lblMemNumber = new System.Windows.Forms.Label();
            this.gbxAccount.SuspendLayout();
            this.gbxServer.SuspendLayout();
            this.gbxHelp.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlMain.Location = new System.Drawing.Point(-8, 278);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(553, 1);
            this.pnlMain.TabIndex = 9;
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.cmdCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmdCancel.Location = new System.Drawing.Point(8, 290);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 22);
            this.cmdCancel.TabIndex = 7;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // cmdSave
            // 
            this.cmdSave.Font = new System.Drawing.Font("Tahoma", 9F);
            this.cmdSave.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cmdSave.Location = new System.Drawing.Point(451, 290);
            this.cmdSave.Name = "cmdSave";
            this.cmdSave.Size = new System.Drawing.Size(75, 22);
            this.cmdSave.TabIndex = 6;
            this.cmdSave.Text = "Save";
            this.cmdSave.UseVisualStyleBackColor = true;
            this.cmdSave.Click += new System.EventHandler(this.cmdSave_Click);
            // 
            // gbxAccount
            // 
            this.gbxAccount.Controls.Add(this.txtPassword);
            this.gbxAccount.Controls.Add(this.txtUsername);
            this.gbxAccount.Controls.Add(this.lblPassword);
            this.gbxAccount.Controls.Add(this.lblUsername);
            this.gbxAccount.Controls.Add(this.txtName);
            this.gbxAccount.Controls.Add(this.lblName);
            this.gbxAccount.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbxAccount.ForeColor = System.Drawing.Color.Black;
            this.gbxAccount.Location = new System.Drawing.Point(273, 79);
            this.gbxAccount.Name = "gbxAccount";
            this.gbxAccount.Size = new System.Drawing.Size(253, 188);
            this.gbxAccount.TabIndex = 2;
            this.gbxAccount.TabStop = false;
            this.gbxAccount.Text = "Account";
            // 
            // txtPassword
            // 
            this.txtPassword.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtPassword.Location = new System.Drawing.Point(10, 151);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(231, 21);
            this.txtPassword.TabIndex = 5;
            this.txtPassword.UseSystemPasswordChar = true;
            this.txtPassword.Enter += new System.EventHandler(this.txtPassword_Enter);
            // 
            // txtUsername
            // 
            this.txtUsername.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtUsername.Location = new System.Drawing.Point(10, 97);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(231, 21);
            this.txtUsername.TabIndex = 4;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPassword.Location = new System.Drawing.Point(7, 133);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(63, 15);
            this.lblPassword.TabIndex = 4;
            this.lblPassword.Text = "Password";
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUsername.Location = new System.Drawing.Point(7, 79);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(66, 15);
            this.lblUsername.TabIndex = 2;
            this.lblUsername.Text = "Username";
            // 
            // txtName
            // 
            this.txtName.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtName.Location = new System.Drawing.Point(10, 46);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(231, 21);
            this.txtName.TabIndex = 3;
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblName.Location = new System.Drawing.Point(7, 28);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(123, 15);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Server Display Name";
            // 
            // gbxServer
            // 
            this.gbxServer.Controls.Add(this.cbxLoadPbxPhonebook);
            this.gbxServer.Controls.Add(this.txtServerAddress);
            this.gbxServer.Controls.Add(this.lblIPAddress);
            this.gbxServer.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbxServer.ForeColor = System.Drawing.Color.Black;
            this.gbxServer.Location = new System.Drawing.Point(8, 79);
            this.gbxServer.Name = "gbxServer";
            this.gbxServer.Size = new System.Drawing.Size(253, 107);
            this.gbxServer.TabIndex = 0;
            this.gbxServer.TabStop = false;
            this.gbxServer.Text = "Server";
            // 
            // cbxLoadPbxPhonebook
            // 
            this.cbxLoadPbxPhonebook.AutoSize = true;
            this.cbxLoadPbxPhonebook.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbxLoadPbxPhonebook.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cbxLoadPbxPhonebook.Location = new System.Drawing.Point(10, 78);
            this.cbxLoadPbxPhonebook.Name = "cbxLoadPbxPhonebook";
            this.cbxLoadPbxPhonebook.Size = new System.Drawing.Size(162, 19);
            this.cbxLoadPbxPhonebook.TabIndex = 1;
            this.cbxLoadPbxPhonebook.Text = "Receive PBX Phonebook";
            this.cbxLoadPbxPhonebook.UseVisualStyleBackColor = true;
            this.cbxLoadPbxPhonebook.CheckedChanged += new System.EventHandler(this.cbxLoadPbxPhonebook_CheckedChanged);
            // 
            // txtServerAddress
            // 
            this.txtServerAddress.BackColor = System.Drawing.Color.White;
            this.txtServerAddress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtServerAddress.Location = new System.Drawing.Point(10, 46);
            this.txtServerAddress.Name = "txtServerAddress";
            this.txtServerAddress.Size = new System.Drawing.Size(231, 21);
            this.txtServerAddress.TabIndex = 0;
            // 
            // lblIPAddress
            // 
            this.lblIPAddress.AutoSize = true;
            this.lblIPAddress.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIPAddress.Location = new System.Drawing.Point(7, 28);
            this.lblIPAddress.Name = "lblIPAddress";
            this.lblIPAddress.Size = new System.Drawing.Size(117, 15);
            this.lblIPAddress.TabIndex = 0;
            this.lblIPAddress.Text = "FQDN or IP Address";
            // 
            // lblHelp
            // 
            this.lblHelp.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHelp.Location = new System.Drawing.Point(7, 12);
            this.lblHelp.Name = "lblHelp";
            this.lblHelp.Size = new System.Drawing.Size(499, 54);
            this.lblHelp.TabIndex = 13;
            this.lblHelp.Text = resources.GetString("lblHelp.Text");
            this.lblHelp.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // gbxHelp
            // 
            this.gbxHelp.Controls.Add(this.lblHelp);
            this.gbxHelp.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbxHelp.Location = new System.Drawing.Point(8, 1);
            this.gbxHelp.Name = "gbxHelp";
            this.gbxHelp.Size = new System.Drawing.Size(518, 72);
            this.gbxHelp.TabIndex = 16;
            this.gbxHelp.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtMemNumber);
            this.groupBox1.Controls.Add(this.lblMemNumber);
            this.groupBox1.Location = new System.Drawing.Point(8, 187);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(253, 80);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            // 
            // txtMemNumber
            // 
            this.txtMemNumber.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMemNumber.Location = new System.Drawing.Point(10, 43);
            this.txtMemNumber.Name = "txtMemNumber";
            this.txtMemNumber.Size = new System.Drawing.Size(231, 21);
            this.txtMemNumber.TabIndex = 2;
            // 
            // lblMemNumber
            // 
            this.lblMemNumber.AutoSize = true;
            this.lblMemNumber.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMemNumber.Location = new System.Drawing.Point(7, 26);
            this.lblMemNumber.Name = "lblMemNumber";
            this.lblMemNumber.Size = new System.Drawing.Size(193, 15);
            this.lblMemNumber.TabIndex = 4;
            this.lblMemNumber.Text = "MobileExtensionManager Number";
            // 
            // IpPbxServerForm
            // 
            this.AcceptButton = this.cmdSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(535, 321);
            this.Controls.Add(this.gbxServer);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.gbxHelp);
            this.Controls.Add(this.gbxAccount);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdSave);
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IpPbxServerForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Configuration Wizard";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.IpPbxServerForm_FormClosing);
            this.gbxAccount.ResumeLayout(false);
            this.gbxAccount.PerformLayout();
            this.gbxServer.ResumeLayout(false);
            this.gbxServer.PerformLayout();
            this.gbxHelp.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdSave;
        private System.Windows.Forms.GroupBox gbxAccount;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.GroupBox gbxServer;
        private System.Windows.Forms.TextBox txtServerAddress;
        private System.Windows.Forms.Label lblIPAddress;
        private System.Windows.Forms.Label lblHelp;
        private System.Windows.Forms.GroupBox gbxHelp;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox cbxLoadPbxPhonebook;
        private System.Windows.Forms.TextBox txtMemNumber;
        private System.Windows.Forms.Label lblMemNumber;
    }
}
