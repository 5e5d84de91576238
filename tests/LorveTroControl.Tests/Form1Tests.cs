using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LorveTroControl.Tests
{
    [Collection("Form")]
    public class Form1Tests
    {
        static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void Starts_with_its_five_tabs_built()
        {
            // the EPG Debugger loads icons/*.png from the working folder; they are copied next to the test
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            using (var form = new Form1())
            {
                var tabs = form.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "WG++ Run", "WG++ Config", "VPN Setup", "XML Tools", "EPG Debugger" },
                    tabs.TabPages.Cast<TabPage>().Select(p => p.Text));

                var run = All(tabs.TabPages[0]).ToList();
                Assert.Contains(run, c => c is Button && c.Text == "WG++ Start");
                Assert.Contains(run, c => c is RichTextBox);

                var vpn = All(tabs.TabPages[2]).ToList();
                Assert.Contains(vpn, c => c.Name == "savevpnButton");
                Assert.Contains(vpn, c => c is DataGridView g && g.Columns.Contains("OVPN File"));

                var xml = All(tabs.TabPages[3]).ToList();
                Assert.Contains(xml, c => c.Name == "btnXmlToolsSource");
                Assert.Contains(xml, c => c is DataGridView g && g.Columns.Contains("Logo"));

                var epg = All(tabs.TabPages[4]).ToList();
                Assert.Contains(epg, c => c is DataGridView g && g.Columns.Contains("Notes"));
                Assert.Contains(epg, c => c is ListView l && l.SmallImageList.Images.Count == 4);
                Assert.Contains(epg, c => c is Button && c.Text == "Validate");

                Assert.Contains(form.Controls.Cast<Control>(), c => c is StatusStrip);
            }
        }
    }
}
