/*
 * Checks that Start streaming is enabled only once a connection is selected and the pairing code
 * holds 64 hex digits, finding controls by accessible name or caption rather than by field.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LiveCaptureFormTests
{
    private static Control Find(Control parent, Func<Control, bool> match)
    {
        foreach (Control child in parent.Controls)
        {
            // Depth-first: a child that doesn't match has its own children searched before its
            // next sibling, and the first match in that order wins.
            var found = match(child) ? child : Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    [Fact]
    public void StartStreamingNeedsAnAdapterAnd64HexDigits()
    {
        using (var form = new LiveCaptureForm())
        {
            var adapters = (ComboBox)Find(form, control => control.AccessibleName == "Network connection");
            var pairingCode = Find(form, control => control.AccessibleName == "Pairing code");
            var start = Find(form, control => control is Button && control.Text == "Start streaming");
            var code = string.Concat(Enumerable.Repeat("0123456789ABCDEF", 4));
            adapters.Items.Add(new Adapter(@"\Device\NPF_Loopback", "Loopback"));
            adapters.SelectedIndex = 0;
            // Uppercase digits with a trailing space still enable the button.
            pairingCode.Text = code + " ";
            Assert.True(start.Enabled);
            pairingCode.Text = code.Substring(1);
            Assert.False(start.Enabled);
            // This is 64 characters again, but G is not a hex digit, so length alone does not
            // enable the button.
            pairingCode.Text = code.Substring(1) + "G";
            Assert.False(start.Enabled);
        }
    }
}
