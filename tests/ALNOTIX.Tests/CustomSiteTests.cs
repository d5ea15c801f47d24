/*
 * Drives the custom-site features through the shell form. These cover adding sites via the add
 * dialog, persisting them to the sites file, showing each in its own view named "custom:" plus its
 * id, removing custom sites, and hiding and restoring built-in ones. AddThroughDialog answers the
 * dialog for a list of addresses and collects the hint shown after each OK. AddSite builds on it,
 * waiting for the new view and returning the site id parsed from the view name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ALNOTIX.Tests
{
    public class CustomSiteTests
    {
        /// <summary>Fills the add dialog with each address in turn and clicks OK, recording the hint.</summary>
        private static List<string> AddThroughDialog(ShellForm form, params string[] urls)
        {
            List<string> hints = new List<string>();
            int step = 0;
            // timer is declared before it is assigned so the callback can stop it once the dialog
            // is finished.
            System.Windows.Forms.Timer timer = null;
            timer = Ui.Answer("SiteAddForm", f =>
            {
                TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
                // The address box is only overwritten when its text differs from the next address.
                if (boxes[0].Text != urls[step]) boxes[0].Text = urls[step];
                boxes[1].Text = "Example";
                Ui.Click(f, "确定");
                // A form that is disposed or hidden after OK counts as accepted; a form still
                // visible is showing a hint.
                bool accepted = f.IsDisposed || !f.Visible;
                hints.Add(accepted ? "accepted" : f.Controls.OfType<Label>().ElementAt(3).Text);
                // With five addresses that are all rejected, step runs from 1 to 5 and the fifth
                // rejection closes the dialog; an accepted address closes it early.
                if (accepted || ++step == urls.Length)
                {
                    timer.Stop();
                    f.Close();
                }
            });
            // Callers read the returned list right after this post, so the assertions expect every
            // hint to be recorded by then.
            Ui.Post(form, "site-add-request");
            return hints;
        }

        private static string AddSite(ShellForm form, string url)
        {
            AddThroughDialog(form, url);
            WebView2 view = null;
            // Waits until the visible view is a custom one and has loaded, then strips the
            // "custom:" prefix to get the id.
            Ui.Until(() => (view = Ui.Visible(form)) != null && view.Name.StartsWith("custom:") && Ui.Loaded(view));
            return view.Name.Substring("custom:".Length);
        }

        [Fact]
        public void AddedSiteOpensInItsOwnViewAndIsKept()
        {
            Ui.FreshState();
            string id = null;
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                // Writes a 16x16 PNG into the favicons folder under the host's name, so the sites
                // message is expected to carry it as a base64 PNG data URL.
                Directory.CreateDirectory(Path.Combine(EggConfig.WebViewDataDirectory, "favicons"));
                using (System.Drawing.Bitmap favicon = new System.Drawing.Bitmap(16, 16))
                    favicon.Save(Path.Combine(EggConfig.WebViewDataDirectory, "favicons", "example.org.png"), System.Drawing.Imaging.ImageFormat.Png);
                id = AddSite(form, "example.org/start");
                Ui.Until(() => Ui.Last(Ui.Visible(form), "sites").Contains("\"icon\":\"data:image/png;base64,"));
                Assert.Equal("https://example.org/start", Ui.Visible(form).Source.ToString());
                Assert.Contains("🔒 example.org", Ui.Texts(form));
                Assert.Contains("\"custom\":[{\"id\":\"" + id + "\",\"name\":\"Example\",\"url\":\"https://example.org/start\",\"icon\":\"data:", Ui.Last(Ui.Visible(form), "sites"));
                form.Close();
            });
            // The sites file escapes slashes as \/, so the URL is matched in that form.
            Assert.Contains("\"url\":\"https:\\/\\/example.org\\/start\"", File.ReadAllText(EggConfig.SitesFilePath));
            // A second form, opened after the first one closed, can still select the id, which
            // shows the site survived across sessions.
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Post(form, "select-custom|" + id);
                Ui.Until(() => Ui.Visible(form).Name == "custom:" + id && Ui.Loaded(Ui.Visible(form)));
                form.Close();
            });
        }

        [Fact]
        public void AddDialogRefusesBadAndDuplicateAddressesWarnsOnHttpAndStopsAtTen()
        {
            Ui.FreshState();
            // Nine sites go straight into the store, so the single address the dialog accepts
            // makes ten and the later attempt hits the limit.
            SiteStore store = new SiteStore(EggConfig.SitesFilePath);
            string error;
            for (int i = 0; i < 9; i++) store.Add(new CustomSiteData { Id = SiteUrlRules.NewId(), Name = "s" + i, Url = "https://s" + i + ".example/" }, out error);
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                // Five attempts in one dialog: an empty address, a non-http scheme, an address
                // with the same scheme, host and port as a built-in site, an unencrypted public
                // http address, and that same address again. The fourth attempt only warns, and
                // repeating it is accepted.
                List<string> hints = AddThroughDialog(form, "", "javascript:alert(1)", "https://chatgpt.com/other", "http://example.net", "http://example.net");
                Assert.Equal("请输入网址。", hints[0]);
                Assert.Equal("仅支持 http:// 或 https:// 地址。", hints[1]);
                Assert.Equal("该站点已存在（协议 + 主机 + 端口重复）。", hints[2]);
                Assert.StartsWith("该站点是公网地址且未加密", hints[3]);
                Assert.Equal("accepted", hints[4]);
                Ui.Until(() => Ui.Visible(form).Name.StartsWith("custom:") && Ui.Loaded(Ui.Visible(form)));
                Assert.Contains("不安全 — example.net", Ui.Texts(form));
                Assert.Equal("自定义站点最多 10 个，请先删除一个。", AddThroughDialog(form, "https://eleventh.example/")[0]);
                form.Close();
            });
        }

        [Fact]
        public void RemovedCustomSiteLeavesStoreFavoritesAndView()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                string id = AddSite(form, "https://example.org/");
                Ui.Post(form, "favorite-add:" + id);
                Assert.Contains(id, File.ReadAllText(EggConfig.FavoritesFilePath));
                // Removing the site drops its id from the favorites file as well as the sites
                // file, and removes its view control.
                Ui.Post(form, "site-remove|" + id);
                Assert.Empty(form.Controls.Find("custom:" + id, true));
                Assert.DoesNotContain(id, File.ReadAllText(EggConfig.SitesFilePath));
                Assert.DoesNotContain(id, File.ReadAllText(EggConfig.FavoritesFilePath));
                Ui.Until(() => Ui.Visible(form) != null && Ui.Loaded(Ui.Visible(form)));
                // Once the custom view is gone, the form falls back to the deepseek view.
                Assert.Equal("deepseek", Ui.Visible(form).Name);
                form.Close();
            });
        }

        [Fact]
        public void HiddenBuiltinSiteComesBackWithRestore()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                // Removing a built-in id hides it rather than deleting it. The id lands in
                // hiddenBuiltin, is still reported with hidden set to true, and the form moves on
                // to chatgpt.
                Ui.Post(form, "site-remove|deepseek");
                Assert.Contains("\"hiddenBuiltin\":[\"deepseek\"]", File.ReadAllText(EggConfig.SitesFilePath));
                Ui.Until(() => Ui.Visible(form) != null && Ui.Visible(form).Name == "chatgpt");
                Assert.Contains("{\"id\":\"deepseek\",\"key\":\"deepseek\",\"name\":\"DeepSeek\",\"hidden\":true", Ui.Last(Ui.View(form, "deepseek"), "sites"));
                // The Yes answer is set up before sites-restore is posted; after the restore,
                // hiddenBuiltin is empty and deepseek reports hidden as false.
                Ui.AnswerMessageBoxes(DialogResult.Yes);
                Ui.Post(form, "sites-restore");
                Assert.Contains("\"hiddenBuiltin\":[]", File.ReadAllText(EggConfig.SitesFilePath));
                Assert.Contains("{\"id\":\"deepseek\",\"key\":\"deepseek\",\"name\":\"DeepSeek\",\"hidden\":false", Ui.Last(Ui.Visible(form), "sites"));
                form.Close();
            });
        }
    }
}
