namespace DSEthernetUpdate
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.gbCurrent = new System.Windows.Forms.GroupBox();
            this.btnEditIP = new System.Windows.Forms.Button();
            this.btnDeleteIP = new System.Windows.Forms.Button();
            this.btnAddNewIP = new System.Windows.Forms.Button();
            this.lbNewIps = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnSetNewIP = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.gbFirmware = new System.Windows.Forms.GroupBox();
            this.firmwareProgressBar = new System.Windows.Forms.ProgressBar();
            this.btnUpdateFirmware = new System.Windows.Forms.Button();
            this.ofdZipFile = new System.Windows.Forms.OpenFileDialog();
            this.gbCurrent.SuspendLayout();
            this.gbFirmware.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbCurrent
            // 
            this.gbCurrent.Controls.Add(this.btnEditIP);
            this.gbCurrent.Controls.Add(this.btnDeleteIP);
            this.gbCurrent.Controls.Add(this.btnAddNewIP);
            this.gbCurrent.Controls.Add(this.lbNewIps);
            this.gbCurrent.Controls.Add(this.label1);
            this.gbCurrent.Controls.Add(this.btnSetNewIP);
            this.gbCurrent.Location = new System.Drawing.Point(14, 14);
            this.gbCurrent.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gbCurrent.Name = "gbCurrent";
            this.gbCurrent.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gbCurrent.Size = new System.Drawing.Size(316, 260);
            this.gbCurrent.TabIndex = 7;
            this.gbCurrent.TabStop = false;
            this.gbCurrent.Text = "Change DiskSense IP Address";
            // 
            // btnEditIP
            // 
            this.btnEditIP.Location = new System.Drawing.Point(236, 99);
            this.btnEditIP.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnEditIP.Name = "btnEditIP";
            this.btnEditIP.Size = new System.Drawing.Size(71, 27);
            this.btnEditIP.TabIndex = 3;
            this.btnEditIP.Text = "Edit";
            this.btnEditIP.UseVisualStyleBackColor = true;
            this.btnEditIP.Click += new System.EventHandler(this.btnEditIP_Click);
            // 
            // btnDeleteIP
            // 
            this.btnDeleteIP.Location = new System.Drawing.Point(236, 66);
            this.btnDeleteIP.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnDeleteIP.Name = "btnDeleteIP";
            this.btnDeleteIP.Size = new System.Drawing.Size(71, 27);
            this.btnDeleteIP.TabIndex = 2;
            this.btnDeleteIP.Text = "Delete";
            this.btnDeleteIP.UseVisualStyleBackColor = true;
            this.btnDeleteIP.Click += new System.EventHandler(this.btnDeleteIP_Click);
            // 
            // btnAddNewIP
            // 
            this.btnAddNewIP.Location = new System.Drawing.Point(236, 30);
            this.btnAddNewIP.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnAddNewIP.Name = "btnAddNewIP";
            this.btnAddNewIP.Size = new System.Drawing.Size(71, 27);
            this.btnAddNewIP.TabIndex = 1;
            this.btnAddNewIP.Text = "New";
            this.btnAddNewIP.UseVisualStyleBackColor = true;
            this.btnAddNewIP.Click += new System.EventHandler(this.btnAddNewIP_Click);
            // 
            // lbNewIps
            // 
            this.lbNewIps.AllowDrop = true;
            this.lbNewIps.FormattingEnabled = true;
            this.lbNewIps.HorizontalScrollbar = true;
            this.lbNewIps.ItemHeight = 15;
            this.lbNewIps.Items.AddRange(new object[] {
            "192.168.999.999/255.255.255.255"});
            this.lbNewIps.Location = new System.Drawing.Point(21, 30);
            this.lbNewIps.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.lbNewIps.Name = "lbNewIps";
            this.lbNewIps.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.lbNewIps.Size = new System.Drawing.Size(207, 154);
            this.lbNewIps.TabIndex = 0;
            this.lbNewIps.DragDrop += new System.Windows.Forms.DragEventHandler(this.lbNewIps_DragDrop);
            this.lbNewIps.DragOver += new System.Windows.Forms.DragEventHandler(this.lbNewIps_DragOver);
            this.lbNewIps.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lbNewIps_MouseDown);
            // 
            // label1
            // 
            this.label1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.label1.Location = new System.Drawing.Point(18, 190);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(211, 66);
            this.label1.TabIndex = 2;
            this.label1.Text = "This will change the IP addresses of the DiskSense unit itself. You will have to " +
    "reconfigure Torvirix Insight to work with one of this addresses.";
            // 
            // btnSetNewIP
            // 
            this.btnSetNewIP.Location = new System.Drawing.Point(236, 133);
            this.btnSetNewIP.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnSetNewIP.Name = "btnSetNewIP";
            this.btnSetNewIP.Size = new System.Drawing.Size(71, 27);
            this.btnSetNewIP.TabIndex = 4;
            this.btnSetNewIP.Text = "Apply";
            this.btnSetNewIP.UseVisualStyleBackColor = true;
            this.btnSetNewIP.Click += new System.EventHandler(this.btnSetNewIP_Click);
            // 
            // btnExit
            // 
            this.btnExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnExit.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnExit.Location = new System.Drawing.Point(560, 243);
            this.btnExit.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(71, 27);
            this.btnExit.TabIndex = 0;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // gbFirmware
            // 
            this.gbFirmware.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.gbFirmware.Controls.Add(this.firmwareProgressBar);
            this.gbFirmware.Controls.Add(this.btnUpdateFirmware);
            this.gbFirmware.Location = new System.Drawing.Point(340, 14);
            this.gbFirmware.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gbFirmware.Name = "gbFirmware";
            this.gbFirmware.Padding = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.gbFirmware.Size = new System.Drawing.Size(292, 103);
            this.gbFirmware.TabIndex = 10;
            this.gbFirmware.TabStop = false;
            this.gbFirmware.Text = "Firmware";
            // 
            // firmwareProgressBar
            // 
            this.firmwareProgressBar.Cursor = System.Windows.Forms.Cursors.Default;
            this.firmwareProgressBar.Location = new System.Drawing.Point(7, 77);
            this.firmwareProgressBar.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.firmwareProgressBar.Name = "firmwareProgressBar";
            this.firmwareProgressBar.Size = new System.Drawing.Size(278, 15);
            this.firmwareProgressBar.TabIndex = 1;
            // 
            // btnUpdateFirmware
            // 
            this.btnUpdateFirmware.Location = new System.Drawing.Point(111, 30);
            this.btnUpdateFirmware.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.btnUpdateFirmware.Name = "btnUpdateFirmware";
            this.btnUpdateFirmware.Size = new System.Drawing.Size(71, 27);
            this.btnUpdateFirmware.TabIndex = 0;
            this.btnUpdateFirmware.Text = "Update...";
            this.btnUpdateFirmware.UseVisualStyleBackColor = true;
            this.btnUpdateFirmware.Click += new System.EventHandler(this.btnUpdateFirmware_Click);
            // 
            // ofdZipFile
            // 
            this.ofdZipFile.AddExtension = false;
            this.ofdZipFile.SupportMultiDottedExtensions = true;
            this.ofdZipFile.Title = "Select file with firmware update";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(645, 285);
            this.Controls.Add(this.gbFirmware);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.gbCurrent);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(511, 166);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "DS Unit Update Tool";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.gbCurrent.ResumeLayout(false);
            this.gbFirmware.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox gbCurrent;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Button btnSetNewIP;
        private System.Windows.Forms.GroupBox gbFirmware;
        private System.Windows.Forms.Button btnUpdateFirmware;
        private System.Windows.Forms.OpenFileDialog ofdZipFile;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListBox lbNewIps;
        private System.Windows.Forms.Button btnEditIP;
        private System.Windows.Forms.Button btnDeleteIP;
        private System.Windows.Forms.Button btnAddNewIP;
        private System.Windows.Forms.ProgressBar firmwareProgressBar;
    }
}
