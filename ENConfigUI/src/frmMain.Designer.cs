namespace ENConfigUI
{
    partial class frmMain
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
            if (disposing && (components != null))
            {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.pnlFooter = new System.Windows.Forms.Panel();
            this.tsSaveCancel = new System.Windows.Forms.ToolStrip();
            this.tsbCancel = new System.Windows.Forms.ToolStripButton();
            this.tsbSave = new System.Windows.Forms.ToolStripButton();
            this.lblStatus = new System.Windows.Forms.Label();
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.lblTitleDetail = new System.Windows.Forms.Label();
            this.pbConnector = new System.Windows.Forms.PictureBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this.pnlContent = new System.Windows.Forms.Panel();
            this.gbServerConfig = new System.Windows.Forms.GroupBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.tbPort = new System.Windows.Forms.TextBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.tbServerName = new System.Windows.Forms.TextBox();
            this.gbBasicConfig = new System.Windows.Forms.GroupBox();
            this.lblConsole = new System.Windows.Forms.Label();
            this.cbConsoleSecurity = new System.Windows.Forms.ComboBox();
            this.lblPsk = new System.Windows.Forms.Label();
            this.tbPsk = new System.Windows.Forms.TextBox();
            this.lblConnectorId = new System.Windows.Forms.Label();
            this.tbConnectorId = new System.Windows.Forms.TextBox();
            this.pnlFooter.SuspendLayout();
            this.tsSaveCancel.SuspendLayout();
            this.pnlHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbConnector)).BeginInit();
            this.pnlContent.SuspendLayout();
            this.gbServerConfig.SuspendLayout();
            this.gbBasicConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlFooter
            // 
            this.pnlFooter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlFooter.BackColor = System.Drawing.Color.White;
            this.pnlFooter.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlFooter.Controls.Add(this.tsSaveCancel);
            this.pnlFooter.Controls.Add(this.lblStatus);
            this.pnlFooter.Location = new System.Drawing.Point(-4, 229);
            this.pnlFooter.Name = "pnlFooter";
            this.pnlFooter.Size = new System.Drawing.Size(445, 44);
            this.pnlFooter.TabIndex = 0;
            // 
            // tsSaveCancel
            // 
            this.tsSaveCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.tsSaveCancel.AutoSize = false;
            this.tsSaveCancel.BackColor = System.Drawing.Color.Transparent;
            this.tsSaveCancel.Dock = System.Windows.Forms.DockStyle.None;
            this.tsSaveCancel.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsSaveCancel.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.tsSaveCancel.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbCancel,
            this.tsbSave});
            this.tsSaveCancel.Location = new System.Drawing.Point(372, 2);
            this.tsSaveCancel.Name = "tsSaveCancel";
            this.tsSaveCancel.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.tsSaveCancel.Size = new System.Drawing.Size(92, 40);
            this.tsSaveCancel.TabIndex = 1;
            this.tsSaveCancel.Text = "toolStrip1";
            // 
            // tsbCancel
            // 
            this.tsbCancel.AutoSize = false;
            this.tsbCancel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbCancel.Image = ((System.Drawing.Image)(resources.GetObject("tsbCancel.Image")));
            this.tsbCancel.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbCancel.Name = "tsbCancel";
            this.tsbCancel.Size = new System.Drawing.Size(32, 32);
            this.tsbCancel.Text = "Cancel";
            this.tsbCancel.Click += new System.EventHandler(this.tsbCancel_Click);
            // 
            // tsbSave
            // 
            this.tsbSave.AutoSize = false;
            this.tsbSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbSave.Image = ((System.Drawing.Image)(resources.GetObject("tsbSave.Image")));
            this.tsbSave.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbSave.Name = "tsbSave";
            this.tsbSave.Size = new System.Drawing.Size(32, 32);
            this.tsbSave.Text = "Save";
            this.tsbSave.Click += new System.EventHandler(this.tsbSave_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.Location = new System.Drawing.Point(10, 7);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(359, 31);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Idle.";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlHeader
            // 
            this.pnlHeader.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlHeader.BackColor = System.Drawing.Color.White;
            this.pnlHeader.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlHeader.Controls.Add(this.lblTitleDetail);
            this.pnlHeader.Controls.Add(this.pbConnector);
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Location = new System.Drawing.Point(-4, -3);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(445, 122);
            this.pnlHeader.TabIndex = 1;
            // 
            // lblTitleDetail
            // 
            this.lblTitleDetail.Location = new System.Drawing.Point(41, 44);
            this.lblTitleDetail.Name = "lblTitleDetail";
            this.lblTitleDetail.Size = new System.Drawing.Size(310, 66);
            this.lblTitleDetail.TabIndex = 2;
            this.lblTitleDetail.Text = "Use this dialog to setup or make changes to your connector.";
            // 
            // pbConnector
            // 
            this.pbConnector.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbConnector.Image = ((System.Drawing.Image)(resources.GetObject("pbConnector.Image")));
            this.pbConnector.Location = new System.Drawing.Point(369, 7);
            this.pbConnector.Name = "pbConnector";
            this.pbConnector.Size = new System.Drawing.Size(65, 62);
            this.pbConnector.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbConnector.TabIndex = 1;
            this.pbConnector.TabStop = false;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new System.Drawing.Point(15, 14);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(250, 24);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Configure your Connector";
            // 
            // pnlContent
            // 
            this.pnlContent.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlContent.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlContent.Controls.Add(this.gbServerConfig);
            this.pnlContent.Controls.Add(this.gbBasicConfig);
            this.pnlContent.Location = new System.Drawing.Point(-4, 2);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new System.Drawing.Size(445, 233);
            this.pnlContent.TabIndex = 2;
            // 
            // gbServerConfig
            // 
            this.gbServerConfig.Controls.Add(this.lblPort);
            this.gbServerConfig.Controls.Add(this.tbPort);
            this.gbServerConfig.Controls.Add(this.lblServer);
            this.gbServerConfig.Controls.Add(this.tbServerName);
            this.gbServerConfig.Location = new System.Drawing.Point(225, 121);
            this.gbServerConfig.Name = "gbServerConfig";
            this.gbServerConfig.Size = new System.Drawing.Size(200, 77);
            this.gbServerConfig.TabIndex = 2;
            this.gbServerConfig.TabStop = false;
            this.gbServerConfig.Text = "Server Specific:";
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(28, 45);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 3;
            this.lblPort.Text = "Port:";
            // 
            // tbPort
            // 
            this.tbPort.Location = new System.Drawing.Point(63, 45);
            this.tbPort.Name = "tbPort";
            this.tbPort.Size = new System.Drawing.Size(131, 20);
            this.tbPort.TabIndex = 2;
            this.tbPort.Text = "12113";
            this.tbPort.MouseEnter += new System.EventHandler(this.tbPort_MouseEnter);
            this.tbPort.MouseLeave += new System.EventHandler(this.tbPort_MouseLeave);
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.Location = new System.Drawing.Point(16, 22);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(41, 13);
            this.lblServer.TabIndex = 1;
            this.lblServer.Text = "Server:";
            // 
            // tbServerName
            // 
            this.tbServerName.Location = new System.Drawing.Point(63, 19);
            this.tbServerName.Name = "tbServerName";
            this.tbServerName.Size = new System.Drawing.Size(131, 20);
            this.tbServerName.TabIndex = 0;
            this.tbServerName.MouseEnter += new System.EventHandler(this.tbServerName_MouseEnter);
            this.tbServerName.MouseLeave += new System.EventHandler(this.tbServerName_MouseLeave);
            // 
            // gbBasicConfig
            // 
            this.gbBasicConfig.Controls.Add(this.lblConsole);
            this.gbBasicConfig.Controls.Add(this.cbConsoleSecurity);
            this.gbBasicConfig.Controls.Add(this.lblPsk);
            this.gbBasicConfig.Controls.Add(this.tbPsk);
            this.gbBasicConfig.Controls.Add(this.lblConnectorId);
            this.gbBasicConfig.Controls.Add(this.tbConnectorId);
            this.gbBasicConfig.Location = new System.Drawing.Point(19, 121);
            this.gbBasicConfig.Name = "gbBasicConfig";
            this.gbBasicConfig.Size = new System.Drawing.Size(200, 98);
            this.gbBasicConfig.TabIndex = 1;
            this.gbBasicConfig.TabStop = false;
            this.gbBasicConfig.Text = "Connector specific:";
            // 
            // lblConsole
            // 
            this.lblConsole.AutoSize = true;
            this.lblConsole.Location = new System.Drawing.Point(9, 74);
            this.lblConsole.Name = "lblConsole";
            this.lblConsole.Size = new System.Drawing.Size(48, 13);
            this.lblConsole.TabIndex = 6;
            this.lblConsole.Text = "Console:";
            // 
            // cbConsoleSecurity
            // 
            this.cbConsoleSecurity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbConsoleSecurity.FormattingEnabled = true;
            this.cbConsoleSecurity.Items.AddRange(new object[] {
            "Allow Remote Console",
            "Allow After LogIn",
            "Deny Remote Console"});
            this.cbConsoleSecurity.Location = new System.Drawing.Point(63, 71);
            this.cbConsoleSecurity.Name = "cbConsoleSecurity";
            this.cbConsoleSecurity.Size = new System.Drawing.Size(131, 21);
            this.cbConsoleSecurity.TabIndex = 3;
            // 
            // lblPsk
            // 
            this.lblPsk.AutoSize = true;
            this.lblPsk.Location = new System.Drawing.Point(30, 48);
            this.lblPsk.Name = "lblPsk";
            this.lblPsk.Size = new System.Drawing.Size(28, 13);
            this.lblPsk.TabIndex = 5;
            this.lblPsk.Text = "Psk:";
            // 
            // tbPsk
            // 
            this.tbPsk.Location = new System.Drawing.Point(63, 45);
            this.tbPsk.Name = "tbPsk";
            this.tbPsk.Size = new System.Drawing.Size(131, 20);
            this.tbPsk.TabIndex = 4;
            this.tbPsk.UseSystemPasswordChar = true;
            this.tbPsk.MouseEnter += new System.EventHandler(this.tbPsk_MouseEnter);
            this.tbPsk.MouseLeave += new System.EventHandler(this.tbPsk_MouseLeave);
            // 
            // lblConnectorId
            // 
            this.lblConnectorId.AutoSize = true;
            this.lblConnectorId.Location = new System.Drawing.Point(2, 22);
            this.lblConnectorId.Name = "lblConnectorId";
            this.lblConnectorId.Size = new System.Drawing.Size(56, 13);
            this.lblConnectorId.TabIndex = 1;
            this.lblConnectorId.Text = "Unique Id:";
            // 
            // tbConnectorId
            // 
            this.tbConnectorId.Location = new System.Drawing.Point(63, 19);
            this.tbConnectorId.Name = "tbConnectorId";
            this.tbConnectorId.Size = new System.Drawing.Size(131, 20);
            this.tbConnectorId.TabIndex = 0;
            this.tbConnectorId.MouseEnter += new System.EventHandler(this.tbConnectorId_MouseEnter);
            this.tbConnectorId.MouseLeave += new System.EventHandler(this.tbConnectorId_MouseLeave);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(438, 272);
            this.Controls.Add(this.pnlHeader);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlFooter);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(454, 310);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(454, 289);
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connector Configuration";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.pnlFooter.ResumeLayout(false);
            this.tsSaveCancel.ResumeLayout(false);
            this.tsSaveCancel.PerformLayout();
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbConnector)).EndInit();
            this.pnlContent.ResumeLayout(false);
            this.gbServerConfig.ResumeLayout(false);
            this.gbServerConfig.PerformLayout();
            this.gbBasicConfig.ResumeLayout(false);
            this.gbBasicConfig.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel pnlFooter;
        private System.Windows.Forms.Panel pnlHeader;
        private System.Windows.Forms.ToolStrip tsSaveCancel;
        private System.Windows.Forms.ToolStripButton tsbCancel;
        private System.Windows.Forms.ToolStripButton tsbSave;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Panel pnlContent;
        private System.Windows.Forms.PictureBox pbConnector;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblTitleDetail;
        private System.Windows.Forms.GroupBox gbBasicConfig;
        private System.Windows.Forms.Label lblConnectorId;
        private System.Windows.Forms.TextBox tbConnectorId;
        private System.Windows.Forms.GroupBox gbServerConfig;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.TextBox tbPort;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.TextBox tbServerName;
        private System.Windows.Forms.Label lblPsk;
        private System.Windows.Forms.TextBox tbPsk;
        private System.Windows.Forms.Label lblConsole;
        private System.Windows.Forms.ComboBox cbConsoleSecurity;
    }
}
