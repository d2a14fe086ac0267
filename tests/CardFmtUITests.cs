/*
 * Checks that a new window, with no removable device present, shows version V1.02.00 in its title,
 * a no-device status and a disabled format button.
 */
using Xunit;

namespace CardFormatter.Tests
{
    public class CardFmtUITests
    {
        [Fact]
        public void StartShowsNoDeviceAndDisablesFormat()
        {
            using (CardFmtUI form = new CardFmtUI())
            {
                Assert.EndsWith("V1.02.00", form.Text);
                Assert.Equal("No removable device found.", form.Controls.Find("StatusBox", true)[0].Text.Trim());
                Assert.False(form.Controls.Find("StartFmtBtn", true)[0].Enabled);
            }
        }
    }
}
