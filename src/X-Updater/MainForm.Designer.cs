namespace X_Updater {
    partial class MainForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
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
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.textBoxSerialNum = new System.Windows.Forms.TextBox();
            this.textBoxFPGAVersion = new System.Windows.Forms.TextBox();
            this.textBoxFWVersion = new System.Windows.Forms.TextBox();
            this.dataGridViewUSBDeviceList = new System.Windows.Forms.DataGridView();
            this.ColumnDeviceNumb = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColumnDeviceDescription = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.label21 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label120 = new System.Windows.Forms.Label();
            this.textBoxOBPFilename = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.statusStripTool = new System.Windows.Forms.StatusStrip();
            this.labelStatusConnect = new System.Windows.Forms.ToolStripStatusLabel();
            this.labelStatusFile = new System.Windows.Forms.ToolStripStatusLabel();
            this.buttonUsbConnect = new System.Windows.Forms.ToolStrip();
            this.buttonSelectFile = new System.Windows.Forms.ToolStripButton();
            this.buttonUsbScan = new System.Windows.Forms.ToolStripButton();
            this.buttonConnect = new System.Windows.Forms.ToolStripButton();
            this.buttonStartDownload = new System.Windows.Forms.ToolStripButton();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewUSBDeviceList)).BeginInit();
            this.statusStripTool.SuspendLayout();
            this.buttonUsbConnect.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBoxSerialNum
            // 
            this.textBoxSerialNum.Location = new System.Drawing.Point(406, 184);
            this.textBoxSerialNum.Name = "textBoxSerialNum";
            this.textBoxSerialNum.ReadOnly = true;
            this.textBoxSerialNum.Size = new System.Drawing.Size(78, 20);
            this.textBoxSerialNum.TabIndex = 148;
            // 
            // textBoxFPGAVersion
            // 
            this.textBoxFPGAVersion.Location = new System.Drawing.Point(406, 150);
            this.textBoxFPGAVersion.Name = "textBoxFPGAVersion";
            this.textBoxFPGAVersion.ReadOnly = true;
            this.textBoxFPGAVersion.Size = new System.Drawing.Size(78, 20);
            this.textBoxFPGAVersion.TabIndex = 147;
            // 
            // textBoxFWVersion
            // 
            this.textBoxFWVersion.Location = new System.Drawing.Point(406, 116);
            this.textBoxFWVersion.Name = "textBoxFWVersion";
            this.textBoxFWVersion.ReadOnly = true;
            this.textBoxFWVersion.Size = new System.Drawing.Size(78, 20);
            this.textBoxFWVersion.TabIndex = 140;
            // 
            // dataGridViewUSBDeviceList
            // 
            this.dataGridViewUSBDeviceList.AllowUserToAddRows = false;
            this.dataGridViewUSBDeviceList.AllowUserToDeleteRows = false;
            this.dataGridViewUSBDeviceList.AllowUserToResizeRows = false;
            this.dataGridViewUSBDeviceList.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewUSBDeviceList.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ColumnDeviceNumb,
            this.ColumnDeviceDescription});
            this.dataGridViewUSBDeviceList.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridViewUSBDeviceList.Location = new System.Drawing.Point(31, 111);
            this.dataGridViewUSBDeviceList.MultiSelect = false;
            this.dataGridViewUSBDeviceList.Name = "dataGridViewUSBDeviceList";
            this.dataGridViewUSBDeviceList.ReadOnly = true;
            this.dataGridViewUSBDeviceList.RowHeadersVisible = false;
            this.dataGridViewUSBDeviceList.RowHeadersWidth = 51;
            this.dataGridViewUSBDeviceList.RowTemplate.ReadOnly = true;
            this.dataGridViewUSBDeviceList.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dataGridViewUSBDeviceList.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridViewUSBDeviceList.Size = new System.Drawing.Size(228, 103);
            this.dataGridViewUSBDeviceList.TabIndex = 142;
            // 
            // ColumnDeviceNumb
            // 
            this.ColumnDeviceNumb.HeaderText = "#";
            this.ColumnDeviceNumb.Name = "ColumnDeviceNumb";
            this.ColumnDeviceNumb.ReadOnly = true;
            this.ColumnDeviceNumb.Width = 30;
            // 
            // ColumnDeviceDescription
            // 
            this.ColumnDeviceDescription.FillWeight = 225F;
            this.ColumnDeviceDescription.HeaderText = "Device";
            this.ColumnDeviceDescription.MinimumWidth = 6;
            this.ColumnDeviceDescription.Name = "ColumnDeviceDescription";
            this.ColumnDeviceDescription.ReadOnly = true;
            this.ColumnDeviceDescription.Width = 225;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(313, 187);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(73, 13);
            this.label21.TabIndex = 154;
            this.label21.Text = "Serial Number";
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(313, 153);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(73, 13);
            this.label20.TabIndex = 153;
            this.label20.Text = "FPGA Version";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(313, 119);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(71, 13);
            this.label17.TabIndex = 151;
            this.label17.Text = "Micro Version";
            // 
            // label120
            // 
            this.label120.AutoSize = true;
            this.label120.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label120.Location = new System.Drawing.Point(28, 238);
            this.label120.Name = "label120";
            this.label120.Size = new System.Drawing.Size(63, 13);
            this.label120.TabIndex = 159;
            this.label120.Text = "File Name";
            // 
            // textBoxOBPFilename
            // 
            this.textBoxOBPFilename.Location = new System.Drawing.Point(31, 255);
            this.textBoxOBPFilename.Name = "textBoxOBPFilename";
            this.textBoxOBPFilename.Size = new System.Drawing.Size(331, 20);
            this.textBoxOBPFilename.TabIndex = 167;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Black;
            this.label2.Location = new System.Drawing.Point(313, 91);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(97, 13);
            this.label2.TabIndex = 168;
            this.label2.Text = "Device Settings";
            // 
            // statusStripTool
            // 
            this.statusStripTool.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.statusStripTool.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.labelStatusConnect,
            this.labelStatusFile});
            this.statusStripTool.Location = new System.Drawing.Point(0, 323);
            this.statusStripTool.Name = "statusStripTool";
            this.statusStripTool.Size = new System.Drawing.Size(542, 24);
            this.statusStripTool.TabIndex = 169;
            this.statusStripTool.Text = "statusStrip1";
            // 
            // labelStatusConnect
            // 
            this.labelStatusConnect.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.labelStatusConnect.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.labelStatusConnect.Name = "labelStatusConnect";
            this.labelStatusConnect.Size = new System.Drawing.Size(263, 19);
            this.labelStatusConnect.Spring = true;
            this.labelStatusConnect.Text = "Failed to Connect";
            this.labelStatusConnect.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelStatusFile
            // 
            this.labelStatusFile.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.labelStatusFile.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.labelStatusFile.Name = "labelStatusFile";
            this.labelStatusFile.Size = new System.Drawing.Size(263, 19);
            this.labelStatusFile.Spring = true;
            this.labelStatusFile.Text = "Load OBP file";
            this.labelStatusFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // buttonUsbConnect
            // 
            this.buttonUsbConnect.BackColor = System.Drawing.Color.Transparent;
            this.buttonUsbConnect.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.buttonUsbConnect.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.buttonSelectFile,
            this.buttonUsbScan,
            this.buttonConnect,
            this.buttonStartDownload});
            this.buttonUsbConnect.Location = new System.Drawing.Point(0, 0);
            this.buttonUsbConnect.Name = "buttonUsbConnect";
            this.buttonUsbConnect.Size = new System.Drawing.Size(542, 67);
            this.buttonUsbConnect.TabIndex = 170;
            this.buttonUsbConnect.Text = "toolStrip1";
            // 
            // buttonSelectFile
            // 
            this.buttonSelectFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.buttonSelectFile.Image = ((System.Drawing.Image)(resources.GetObject("buttonSelectFile.Image")));
            this.buttonSelectFile.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.buttonSelectFile.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.buttonSelectFile.Name = "buttonSelectFile";
            this.buttonSelectFile.Size = new System.Drawing.Size(64, 64);
            this.buttonSelectFile.Text = "toolStripButton1";
            this.buttonSelectFile.ToolTipText = "Select OBP file";
            this.buttonSelectFile.Click += new System.EventHandler(this.buttonSelectFile_Click);
            // 
            // buttonUsbScan
            // 
            this.buttonUsbScan.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.buttonUsbScan.Image = ((System.Drawing.Image)(resources.GetObject("buttonUsbScan.Image")));
            this.buttonUsbScan.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.buttonUsbScan.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.buttonUsbScan.Name = "buttonUsbScan";
            this.buttonUsbScan.Size = new System.Drawing.Size(64, 64);
            this.buttonUsbScan.Text = "Scan USB devices";
            this.buttonUsbScan.Click += new System.EventHandler(this.buttonUsbScan_Click);
            // 
            // buttonConnect
            // 
            this.buttonConnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.buttonConnect.Image = ((System.Drawing.Image)(resources.GetObject("buttonConnect.Image")));
            this.buttonConnect.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.buttonConnect.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(64, 64);
            this.buttonConnect.Text = "Connect to device";
            this.buttonConnect.ToolTipText = "Connec to USB device";
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // buttonStartDownload
            // 
            this.buttonStartDownload.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.buttonStartDownload.Image = ((System.Drawing.Image)(resources.GetObject("buttonStartDownload.Image")));
            this.buttonStartDownload.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.buttonStartDownload.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.buttonStartDownload.Name = "buttonStartDownload";
            this.buttonStartDownload.Size = new System.Drawing.Size(64, 64);
            this.buttonStartDownload.Text = "Flash file";
            this.buttonStartDownload.ToolTipText = "Download firmware to device";
            this.buttonStartDownload.Click += new System.EventHandler(this.buttonStartDownload_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(28, 91);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 13);
            this.label1.TabIndex = 143;
            this.label1.Text = "USB Devices";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            this.ClientSize = new System.Drawing.Size(542, 347);
            this.Controls.Add(this.buttonUsbConnect);
            this.Controls.Add(this.statusStripTool);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBoxOBPFilename);
            this.Controls.Add(this.label120);
            this.Controls.Add(this.label21);
            this.Controls.Add(this.label20);
            this.Controls.Add(this.label17);
            this.Controls.Add(this.textBoxSerialNum);
            this.Controls.Add(this.textBoxFPGAVersion);
            this.Controls.Add(this.textBoxFWVersion);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dataGridViewUSBDeviceList);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "ObmeZa - Updater";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewUSBDeviceList)).EndInit();
            this.statusStripTool.ResumeLayout(false);
            this.statusStripTool.PerformLayout();
            this.buttonUsbConnect.ResumeLayout(false);
            this.buttonUsbConnect.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.TextBox textBoxSerialNum;
        private System.Windows.Forms.TextBox textBoxFPGAVersion;
        private System.Windows.Forms.TextBox textBoxFWVersion;
        private System.Windows.Forms.DataGridView dataGridViewUSBDeviceList;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label120;
        private System.Windows.Forms.TextBox textBoxOBPFilename;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.StatusStrip statusStripTool;
        private System.Windows.Forms.ToolStripStatusLabel labelStatusConnect;
        private System.Windows.Forms.ToolStripStatusLabel labelStatusFile;
        private System.Windows.Forms.ToolStrip buttonUsbConnect;
        private System.Windows.Forms.ToolStripButton buttonSelectFile;
        private System.Windows.Forms.ToolStripButton buttonStartDownload;
        private System.Windows.Forms.ToolStripButton buttonConnect;
        private System.Windows.Forms.ToolStripButton buttonUsbScan;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnDeviceNumb;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColumnDeviceDescription;
    }
}
