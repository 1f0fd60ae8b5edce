/*
 * Drives the main form through each tab inside a WinForms message loop run on the test thread.
 * Pump alternates DoEvents and short sleeps until a condition holds or time runs out, so posted
 * continuations and layout run here. Descendants walks the control tree depth first to find the
 * four pages and their controls. A WindowsFormsSynchronizationContext is installed before the form
 * is created and the previous one is restored after it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PrinterToolbox.Controls;
using Xunit;

namespace PrinterToolbox.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void NavigateShowsEachTabsPageAndHandsTheModelToTheDriverSearch()
        {
            // xunit runs the test under its own context; the pages' awaits must come back here.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    // The condition never holds, so Pump simply runs the loop for the full 500 ms
                    // to let the form finish showing.
                    Pump(() => false, 500);
                    // expected[(int)tab] requires the TabKind values to index this array in the
                    // same order as the pages are listed.
                    Type[] expected = { typeof(RepairPage), typeof(PrintersPage), typeof(AddPrinterPage), typeof(DriverPage) };
                    List<Control> pages = Descendants(form).Where(control => expected.Contains(control.GetType())).ToList();
                    // Exactly one of the four pages is visible at a time, and the repair page is
                    // shown first.
                    Assert.Equal(typeof(RepairPage), pages.Single(page => page.Visible).GetType());

                    foreach (TabKind tab in Enum.GetValues(typeof(TabKind)))
                    {
                        form.Navigate(tab);
                        Pump(() => false, 300);
                        Assert.Equal(expected[(int)tab], pages.Single(page => page.Visible).GetType());
                    }

                    form.Navigate(TabKind.Driver, "LBP2900");
                    Control driverPage = pages.Single(page => page.Visible);
                    Assert.IsType<DriverPage>(driverPage);
                    // Navigating with a model puts it into the driver page's only RoundedTextBox
                    // and starts a search.
                    Assert.Equal("LBP2900", Descendants(driverPage).OfType<RoundedTextBox>().Single().Value);
                    // The search runs on; wait for its button to come back before closing.
                    ModernButton searchButton = Descendants(driverPage).OfType<ModernButton>().First(button => button.Text == "搜索驱动");
                    Pump(() => searchButton.Enabled, 10000);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in Descendants(child)) yield return grandchild;
            }
        }

        /// <summary>
        /// Returns at the first check where done is true, so a condition already met costs no wait.
        /// Reaching the time limit just returns and does not fail the test.
        /// </summary>
        private static void Pump(Func<bool> done, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
