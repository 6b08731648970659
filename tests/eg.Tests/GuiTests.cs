using System;
using System.Reflection;
using System.Windows.Forms;
using eg.gui;
using Xunit;

namespace eg.Tests
{
    public class GuiTests
    {
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void StarClickEnablesNotesAndSubmit()
        {
            TestSettings.Set("useIMDSOnly", "false");
            using (var dialog = new FeedbackDialog(new EGInquirer()))
            {
                Assert.False(Field<Button>(dialog, "btnSend").Enabled);
                StarPanel stars = Field<StarPanel>(dialog, "m_stars");
                Click(stars.Controls[2]);
                Assert.Equal(3, stars.score);
                Assert.True(Field<TextBox>(dialog, "txtNotes").Enabled);
                Assert.True(Field<Button>(dialog, "btnSend").Enabled);
            }
        }
    }
}
