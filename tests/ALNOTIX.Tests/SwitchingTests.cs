using System.IO;
using Xunit;

namespace ALNOTIX.Tests
{
    public class SwitchingTests
    {
        [Fact]
        public void PageMessageSwitchesViewAndRecordsUsage()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Post(form, "select-chatgpt");
                Ui.Until(() => Ui.Visible(form).Name == "chatgpt" && Ui.Visible(form).Source != null);
                Assert.Equal("https://chatgpt.com/", Ui.Visible(form).Source.ToString());
                Assert.Contains("chatgpt\t1", File.ReadAllText(EggConfig.UsageFilePath));
                form.Close();
            });
        }
    }
}
