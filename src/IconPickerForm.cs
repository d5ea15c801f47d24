/*
 * Lets the user pick a PNG or JPEG as a site icon, or ask for the default icon back, and reports
 * the outcome through SelectedPath and ResetRequested after the dialog closes. Choosing an image
 * checks its file size and pixel dimensions, shows a copy in the preview and records the path.
 * Resetting clears both the path and the preview. Each action overwrites the other's state, so
 * only the last one before closing counts. Confirming with nothing done leaves the path null and
 * ResetRequested false.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ALNOTIX
{
    internal sealed class IconPickerForm : Form
    {
        /// <summary>
        /// The preview owns its Image. Each replacement disposes the previous bitmap only after the
        /// new one has been assigned.
        /// </summary>
        private readonly PictureBox preview;
        private readonly Label info;
        /// <summary>
        /// Set only after an image has passed every check. It is null after a reset or when nothing
        /// was chosen.
        /// </summary>
        private string selectedPath;
        internal string SelectedPath { get { return selectedPath; } }
        /// <summary>
        /// True only when reset was the last action, because choosing an image clears it again.
        /// </summary>
        internal bool ResetRequested { get; private set; }

        internal IconPickerForm()
        {
            Text = "选择站点图标";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 220);
            Font = UiFont.Make("Microsoft YaHei UI", 9f);
            BackColor = Color.White;

            preview = new PictureBox();
            preview.SetBounds(18, 18, 128, 128);
            preview.BorderStyle = BorderStyle.FixedSingle;
            preview.SizeMode = PictureBoxSizeMode.Zoom;
            preview.BackColor = Color.FromArgb(248, 249, 250);
            Controls.Add(preview);

            info = new Label();
            info.SetBounds(160, 18, 182, 80);
            info.ForeColor = Color.FromArgb(90, 95, 100);
            info.Text = "支持 PNG/JPG，\r\n会自动缩放为 128×128 以内。";
            Controls.Add(info);

            var choose = new Button { Text = "选择图片…" };
            choose.SetBounds(160, 104, 90, 28);
            choose.Click += delegate { ChooseImage(); };
            Controls.Add(choose);

            var reset = new Button { Text = "恢复默认" };
            reset.SetBounds(258, 104, 84, 28);
            reset.Click += delegate { ResetIcon(); };
            Controls.Add(reset);

            var ok = new Button { Text = "确定" };
            ok.SetBounds(172, 176, 80, 28);
            // OK closes the dialog whether or not anything was picked. The caller tells the cases
            // apart by SelectedPath and ResetRequested.
            ok.Click += delegate
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);

            var cancel = new Button { Text = "取消" };
            cancel.SetBounds(262, 176, 80, 28);
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void ChooseImage()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "图片 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                ofd.CheckFileExists = true;
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var fileInfo = new FileInfo(ofd.FileName);
                    // 5 * 1024 * 1024 = 5,242,880 bytes, read from file metadata before any
                    // decoding happens.
                    if (fileInfo.Length > 5 * 1024 * 1024) { MessageBox.Show(this, "图片不能超过 5 MB。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    using (FileStream fs = new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The image is decoded here only to read its dimensions and is disposed
                        // right away. Image data validation is turned off for this pass.
                        using (Image img = Image.FromStream(fs, false, false))
                        {
                            // Each side must be between 1 and 4096 pixels, so 4096×4096 passes and
                            // 4096×4097 is refused.
                            if (img.Width <= 0 || img.Height <= 0 || img.Width > 4096 || img.Height > 4096) { MessageBox.Show(this, "图片尺寸过大（最大 4096×4096）。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        }
                        // The first decode moved the stream position, so the stream is rewound
                        // before it is decoded a second time.
                        fs.Position = 0;
                        using (Bitmap bmp = new Bitmap(fs))
                        {
                            Image old = preview.Image;
                            // The copy does not depend on the file stream, so the preview stays
                            // valid after the stream and the temporary bitmap are disposed.
                            preview.Image = new Bitmap(bmp);
                            if (old != null) old.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any read or decode error lands here and returns before the selection fields
                    // change, so an earlier selection and its label are kept.
                    MessageBox.Show(this, "无法读取图片：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                selectedPath = ofd.FileName;
                ResetRequested = false;
                info.Text = Path.GetFileName(ofd.FileName);
            }
        }

        private void ResetIcon()
        {
            selectedPath = null;
            ResetRequested = true;
            Image old = preview.Image;
            // The preview is cleared before the old image is disposed, so the box never paints a
            // disposed bitmap.
            preview.Image = null;
            if (old != null) old.Dispose();
            info.Text = "将使用网站图标或首字母色块。";
        }
    }
}
