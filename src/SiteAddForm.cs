/*
 * Collects a URL, an optional name and an optional icon, then creates a custom site in the shared
 * SiteStore once every check passes. The keys of built-in and existing custom sites are gathered
 * when the dialog opens and used to refuse duplicates. Accepting runs URL validation, the
 * plain-HTTP confirmation, the capacity limit, the duplicate check and store.Add in that order. It
 * stops at the first problem and shows it in the hint label. On success the new site's id is
 * exposed through CreatedSiteId and the chosen icon path through SelectedIconPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ALNOTIX
{
    // Dialog for adding a custom site: URL plus an optional name of up to 20 chars.
    // Validates via SiteUrlRules; plain HTTP needs a second confirm click.
    internal sealed class SiteAddForm : Form
    {
        private readonly SiteStore store;
        private readonly TextBox urlBox;
        private readonly TextBox nameBox;
        private readonly Label hint;
        private readonly Button okButton;
        private readonly Button cancelButton;
        /// <summary>
        /// Case-insensitive site keys gathered at construction. Sites added elsewhere after that
        /// are not in this set.
        /// </summary>
        private readonly HashSet<string> knownKeys;

        /// <summary>
        /// Set by the first OK on an HTTP address. Any edit to the URL clears it, so the warning
        /// shows again.
        /// </summary>
        private bool warned;
        private string selectedIconPath;
        private Label iconLabel;
        /// <summary>
        /// Stays null until store.Add succeeds.
        /// </summary>
        private string createdId;

        internal string SelectedIconPath { get { return selectedIconPath; } }
        internal string CreatedSiteId { get { return createdId; } }

        private void ChooseIcon()
        {
            using (var picker = new IconPickerForm())
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                // A reset returns to the default icon label. OK with neither a reset nor a path
                // leaves the current selection unchanged.
                if (picker.ResetRequested)
                {
                    selectedIconPath = null;
                    iconLabel.Text = "默认使用网站图标";
                    return;
                }
                if (!string.IsNullOrEmpty(picker.SelectedPath))
                {
                    selectedIconPath = picker.SelectedPath;
                    iconLabel.Text = Path.GetFileName(picker.SelectedPath);
                }
            }
        }

        internal SiteAddForm(SiteStore store)
        {
            this.store = store;
            knownKeys = BuildKnownKeys(store);

            Text = "添加自定义网站";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 250);
            Font = UiFont.Make("Microsoft YaHei UI", 9f);
            BackColor = Color.White;

            var urlLabel = new Label { Text = "网址" };
            urlLabel.SetBounds(18, 20, 50, 22);
            Controls.Add(urlLabel);

            urlBox = new TextBox();
            urlBox.SetBounds(72, 18, 370, 24);
            urlBox.MaxLength = 2048;
            // Editing the URL also undoes the Enter-key switch that the public HTTP warning makes.
            urlBox.TextChanged += delegate
            {
                warned = false;
                AcceptButton = okButton;
                hint.Text = "";
            };
            Controls.Add(urlBox);

            var nameLabel = new Label { Text = "名称" };
            nameLabel.SetBounds(18, 56, 50, 22);
            Controls.Add(nameLabel);

            nameBox = new TextBox();
            nameBox.SetBounds(72, 54, 370, 24);
            nameBox.MaxLength = 20;
            Controls.Add(nameBox);

            var iconButton = new Button { Text = "选择图标…" };
            iconButton.SetBounds(72, 88, 96, 26);
            iconButton.Click += delegate { ChooseIcon(); };
            Controls.Add(iconButton);

            iconLabel = new Label();
            iconLabel.SetBounds(176, 92, 266, 22);
            iconLabel.ForeColor = Color.FromArgb(110, 115, 120);
            iconLabel.Text = "默认使用网站图标";
            Controls.Add(iconLabel);

            hint = new Label();
            hint.SetBounds(18, 124, 424, 66);
            hint.ForeColor = Color.FromArgb(150, 60, 30);
            Controls.Add(hint);

            okButton = new Button { Text = "确定" };
            okButton.SetBounds(272, 206, 80, 28);
            okButton.Click += delegate { TryAccept(); };
            Controls.Add(okButton);

            cancelButton = new Button { Text = "取消" };
            cancelButton.SetBounds(362, 206, 80, 28);
            cancelButton.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancelButton);

            AcceptButton = okButton;
            CancelButton = cancelButton;
            ActiveControl = urlBox;
        }

        private static HashSet<string> BuildKnownKeys(SiteStore store)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built-in sites are included, so a custom site cannot duplicate one of them.
            keys.Add(SiteUrlRules.KeyOf(EggConfig.BellevioUrl));
            foreach (KeyValuePair<string, string> kv in EggConfig.AiUrls)
            {
                keys.Add(SiteUrlRules.KeyOf(kv.Value));
            }
            List<CustomSiteData> customs = store.CustomSnapshot();
            for (int i = 0; i < customs.Count; i++)
            {
                keys.Add(SiteUrlRules.KeyOf(customs[i].Url));
            }
            return keys;
        }

        private void TryAccept()
        {
            SiteUrlRules.Result v = SiteUrlRules.Validate(urlBox.Text);
            if (!v.Ok)
            {
                hint.ForeColor = Color.FromArgb(180, 40, 40);
                hint.Text = v.Error;
                return;
            }
            // The first OK on an HTTP URL only warns. The next one, with warned still set,
            // continues to the remaining checks.
            if (v.IsHttp && !warned)
            {
                warned = true;
                hint.ForeColor = Color.FromArgb(180, 70, 20);
                if (v.IsIntranet)
                {
                    hint.Text = "http 为明文连接，仅建议用于内网。\r\n再次点击「确定」继续添加。";
                }
                else
                {
                    hint.Text = "该站点是公网地址且未加密，登录信息可能被窃取。\r\n再次点击「确定」仍要继续；按「取消」放弃。";
                    // For a public HTTP address, Enter now triggers Cancel, so continuing needs an
                    // actual click on OK.
                    AcceptButton = cancelButton;
                }
                return;
            }
            List<CustomSiteData> customs = store.CustomSnapshot();
            // Capacity is checked against a fresh snapshot, not the one taken when the dialog
            // opened.
            if (customs.Count >= SiteStore.MaxCustom)
            {
                hint.ForeColor = Color.FromArgb(180, 40, 40);
                hint.Text = "自定义站点最多 " + SiteStore.MaxCustom + " 个，请先删除一个。";
                return;
            }
            // The key is derived from the normalized URL in the same way the known keys were
            // built.
            string key = SiteUrlRules.KeyOf(v.Normalized);
            if (knownKeys.Contains(key))
            {
                hint.ForeColor = Color.FromArgb(180, 40, 40);
                hint.Text = "该站点已存在（协议 + 主机 + 端口重复）。";
                return;
            }

            string name = (nameBox.Text ?? "").Trim();
            // An empty or whitespace-only name falls back to the host. The cut to 20 characters
            // matters for that fallback, since the name box already limits typed input to 20.
            if (name.Length == 0) name = v.Host;
            if (name.Length > 20) name = name.Substring(0, 20);

            var data = new CustomSiteData();
            data.Id = SiteUrlRules.NewId();
            data.Name = name;
            data.Url = v.Normalized;
            // AddedAt is stored as UTC ticks.
            data.AddedAt = DateTime.UtcNow.Ticks;
            string error;
            // The store can still refuse the entry. Its error text is shown unchanged and the
            // dialog stays open.
            if (!store.Add(data, out error))
            {
                hint.ForeColor = Color.FromArgb(180, 40, 40);
                hint.Text = error;
                return;
            }
            // The icon path is not part of CustomSiteData. It stays available to the caller
            // through SelectedIconPath.
            createdId = data.Id;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
