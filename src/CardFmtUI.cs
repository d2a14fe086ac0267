/*
 * Builds the formatter window, fills the drive list from GetCandidateDrives, and runs the whole
 * format on one button click. The click first runs a Windows FAT format through the shared
 * FormatAsFat instance. It then runs a fixed chain of calls on the shared RawSDIo instance. Each
 * step runs only while every earlier step has succeeded, and its error text is read from
 * sdIo.lastError. Steps for a second FAT run only when sdIo.fat2Start is nonzero. The device is
 * closed at the end whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CardFormatter
{
    public class CardFmtUI : Form
    {
        /// <summary>
        /// Put into the window title by the constructor.
        /// </summary>
        private const string SWVersion = "1.02.00";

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
            this.DriveLbl = new System.Windows.Forms.Label();
            this.DriveCombo = new System.Windows.Forms.ComboBox();
            this.StartFmtBtn = new System.Windows.Forms.Button();
            this.SelectGroupBox = new System.Windows.Forms.GroupBox();
            this.StatusGroupBox = new System.Windows.Forms.GroupBox();
            this.StatusBox = new System.Windows.Forms.TextBox();
            this.SelectGroupBox.SuspendLayout();
            this.StatusGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // DriveLbl
            // 
            this.DriveLbl.AutoSize = true;
            this.DriveLbl.Location = new System.Drawing.Point(17, 30);
            this.DriveLbl.Name = "DriveLbl";
            this.DriveLbl.Size = new System.Drawing.Size(144, 13);
            this.DriveLbl.TabIndex = 0;
            this.DriveLbl.Text = "Select Card By Drive Letter : ";
            this.DriveLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // DriveCombo
            // 
            this.DriveCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.DriveCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DriveCombo.Location = new System.Drawing.Point(167, 27);
            this.DriveCombo.Name = "DriveCombo";
            this.DriveCombo.Size = new System.Drawing.Size(96, 21);
            this.DriveCombo.Sorted = true;
            this.DriveCombo.TabIndex = 1;
            // 
            // StartFmtBtn
            // 
            this.StartFmtBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.StartFmtBtn.Location = new System.Drawing.Point(277, 26);
            this.StartFmtBtn.Name = "StartFmtBtn";
            this.StartFmtBtn.Size = new System.Drawing.Size(104, 23);
            this.StartFmtBtn.TabIndex = 3;
            this.StartFmtBtn.Text = "Format SD Card";
            this.StartFmtBtn.UseVisualStyleBackColor = true;
            this.StartFmtBtn.Click += new System.EventHandler(this.StartFmtBtn_Click);
            // 
            // SelectGroupBox
            // 
            this.SelectGroupBox.Controls.Add(this.DriveCombo);
            this.SelectGroupBox.Controls.Add(this.StartFmtBtn);
            this.SelectGroupBox.Controls.Add(this.DriveLbl);
            this.SelectGroupBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.SelectGroupBox.Location = new System.Drawing.Point(6, 10);
            this.SelectGroupBox.Margin = new System.Windows.Forms.Padding(6, 10, 6, 3);
            this.SelectGroupBox.Name = "SelectGroupBox";
            this.SelectGroupBox.Padding = new System.Windows.Forms.Padding(6, 10, 6, 6);
            this.SelectGroupBox.Size = new System.Drawing.Size(390, 66);
            this.SelectGroupBox.TabIndex = 4;
            this.SelectGroupBox.TabStop = false;
            this.SelectGroupBox.Text = "Select the SD Card to Format";
            // 
            // StatusGroupBox
            // 
            this.StatusGroupBox.Controls.Add(this.StatusBox);
            this.StatusGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StatusGroupBox.Location = new System.Drawing.Point(6, 76);
            this.StatusGroupBox.Margin = new System.Windows.Forms.Padding(6, 10, 6, 6);
            this.StatusGroupBox.Name = "StatusGroupBox";
            this.StatusGroupBox.Padding = new System.Windows.Forms.Padding(6, 10, 6, 6);
            this.StatusGroupBox.Size = new System.Drawing.Size(390, 180);
            this.StatusGroupBox.TabIndex = 5;
            this.StatusGroupBox.TabStop = false;
            this.StatusGroupBox.Text = "Format Status";
            // 
            // StatusBox
            // 
            this.StatusBox.BackColor = System.Drawing.SystemColors.Window;
            this.StatusBox.CausesValidation = false;
            this.StatusBox.Cursor = System.Windows.Forms.Cursors.Default;
            this.StatusBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.StatusBox.Location = new System.Drawing.Point(6, 23);
            this.StatusBox.Multiline = true;
            this.StatusBox.Name = "StatusBox";
            this.StatusBox.ReadOnly = true;
            this.StatusBox.Size = new System.Drawing.Size(378, 151);
            this.StatusBox.TabIndex = 0;
            // 
            // CardFmtUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(402, 262);
            this.Controls.Add(this.StatusGroupBox);
            this.Controls.Add(this.SelectGroupBox);
            this.Name = "CardFmtUI";
            this.Padding = new System.Windows.Forms.Padding(6, 10, 6, 6);
            this.Text = "SymphoniePLUS3 SD Card Formatter";
            this.SelectGroupBox.ResumeLayout(false);
            this.SelectGroupBox.PerformLayout();
            this.StatusGroupBox.ResumeLayout(false);
            this.StatusGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label DriveLbl;
        private System.Windows.Forms.ComboBox DriveCombo;
        private System.Windows.Forms.Button StartFmtBtn;
        private System.Windows.Forms.GroupBox SelectGroupBox;
        private System.Windows.Forms.GroupBox StatusGroupBox;
        private System.Windows.Forms.TextBox StatusBox;

        /// <summary>
        /// Both instances live as long as the window, so every click reuses the same sdIo; its Init
        /// is called at the start of each run.
        /// </summary>
        FormatAsFat fatFormatter = new FormatAsFat();
        RawSDIo sdIo = new RawSDIo();

        public CardFmtUI()
        {
            InitializeComponent();

            this.Text = string.Format("SymphoniePLUS3 SD Card Formatter V{0}", SWVersion);
            // The button stays disabled unless at least one candidate drive is listed, so a click
            // always has a selected item.
            StartFmtBtn.Enabled = false;
            StatusBox.Text = string.Empty;

            List<string> drives = GetCandidateDrives.Load();

            foreach (var drive in drives) 
            { 
                // Drive roots such as "E:\" become "E:", the form passed on to format.com and to
                // every sdIo call.
                string dstrip = drive.Replace(@"\", "");
                DriveCombo.Items.Add(dstrip);

            }

            if (DriveCombo.Items.Count > 0)
            {
                // The combo is Sorted, so this selects the alphabetically first drive letter.
                DriveCombo.SelectedIndex = 0;
                StartFmtBtn.Enabled = true;
            }
            else { StatusBox.Text += "No removable device found.\r\n"; }
        }

        private void StartFmtBtn_Click(object sender, EventArgs e)
        {
            bool retVal = true;
            // Not null, because the button is only enabled after an item has been selected.
            string drive = (string)DriveCombo.SelectedItem;

            StatusBox.Text = string.Empty;

            // The whole run is synchronous on the UI thread; the button is re-enabled at the end
            // on both success and failure.
            StartFmtBtn.Enabled = false;

            UpdateStatus(string.Format("Formatting SD Card in Drive {0}.\r\n\r\n", drive));

            sdIo.Init();

            // SymphoniePLUS3 does a full MSWindows FAT format
            UpdateStatus("Perform MS Windows Formatting of SD Card.\r\n");
            // If the Windows format fails, retVal is false and every later step is skipped, but
            // the final "Failed" status and CloseDevice still run.
            retVal = fatFormatter.Format(drive);
            if (retVal) { UpdateStatus("MS Windows Formatting Complete.\r\n" + "\r\n"); }
            else { UpdateStatus("MS Windows Formatting Failed.\r\n"); DisplayErrorMsgBox("MS Windows Formatting Failed."); }

            if (retVal)
            {
                UpdateStatus("Starting SymphoniePLUS3 Specific Formatting.\r\n");
                // Pauses for two seconds, blocking the window, between the Windows format and the
                // raw steps.
                System.Threading.Thread.Sleep(2000);
                retVal = sdIo.MakeNRGDir(drive);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }

            if (retVal)
            {
                retVal = sdIo.OpenDevice(drive);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }

            if (retVal) 
            {
                retVal = sdIo.ReadBootBlock();
                if (!retVal) { DisplayError(sdIo.lastError); } 
            }

            if (retVal)
            {
                retVal = sdIo.VerifyNRGDir();
                if (!retVal) { DisplayError(sdIo.lastError); }
            }

            if (retVal)
            {
                retVal = sdIo.FindFirstFatBlock(1);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }

            // fat2Start is read here even after a failure, but each inner step is still gated on
            // retVal.
            if (sdIo.fat2Start != 0)
            {
                if (retVal)
                {
                    retVal = sdIo.FindFirstFatBlock(2);
                    if (!retVal) { DisplayError(sdIo.lastError); }
                }
            }

            // This one-second pause runs even when an earlier step has already failed.
            System.Threading.Thread.Sleep(1000);
            if (retVal)
            {
                retVal = sdIo.WriteFat(1);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }
            if (retVal)
            {
                retVal = sdIo.VerifyFat(1);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }

            if (sdIo.fat2Start != 0)
            {
                if (retVal)
                {
                    retVal = sdIo.WriteFat(2);
                    if (!retVal) { DisplayError(sdIo.lastError); }
                }
                if (retVal)
                {
                    retVal = sdIo.VerifyFat(2);
                    if (!retVal) { DisplayError(sdIo.lastError); }
                }
            }
            
            // Here, as for the FAT writes above, FAT 1 is written and verified before FAT 2 is
            // touched.
            if (retVal)
            {
                retVal = sdIo.WriteDirectoryChainFat(1);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }
            if (retVal)
            {
                retVal = sdIo.VerifyDirectoryChainFat(1);
                if (!retVal) { DisplayError(sdIo.lastError); }
            }

            if (sdIo.fat2Start != 0)
            {
                if (retVal)
                {
                    retVal = sdIo.WriteDirectoryChainFat(2);
                    if (!retVal) { DisplayError(sdIo.lastError); }
                }
                if (retVal)
                {
                    retVal = sdIo.VerifyDirectoryChainFat(2);
                    if (!retVal) { DisplayError(sdIo.lastError); }
                }
            }
            
            if (retVal) { UpdateStatus("SymphoniePLUS3 Specific Formatting Complete.\r\n"); }
            else { UpdateStatus("SymphoniePLUS3 Specific Formatting Failed.\r\n"); }

            // Called whether or not OpenDevice ran or succeeded.
            sdIo.CloseDevice();

            StartFmtBtn.Enabled = true;
        }

        /// <summary>
        /// Appends rather than replaces, so messages build up until the next click clears the box.
        /// </summary>
        private void UpdateStatus(string msg)
        {
            StatusBox.Text += msg;
            // Force control to scroll down so the latest text is visible
            StatusBox.SelectionStart = StatusBox.Text.Length - 1;
            StatusBox.SelectionLength = 0;
        }

        /// <summary>
        /// Reports a raw-step failure both in the status box and in a modal box; DisplayErrorMsgBox
        /// adds its own "Failed" line to the modal text.
        /// </summary>
        private void DisplayError(string msg) {
            string fmtErrMsg = string.Format("An error was detected formatting the card.\r\n" +
                                          "The error message is: {0}\r\n" +
                                          "The SymphoniePLUS3 SD Card Formatter has been shown to work most effectively when using a USB SD card interface device.",
                                          msg);
            UpdateStatus(fmtErrMsg);
            DisplayErrorMsgBox(fmtErrMsg);
        }

        /// <summary>
        /// Blocks until OK is pressed, which pauses the click handler.
        /// </summary>
        private void DisplayErrorMsgBox(string msg) {
            string fmtErrMsg = string.Format("{0}\r\nSymphoniePLUS3 Specific Formatting Failed.\r\n", msg);

            MessageBox.Show(fmtErrMsg, "SymphoniePLUS3 SD Card Format Error", MessageBoxButtons.OK);
        }
    }
}
