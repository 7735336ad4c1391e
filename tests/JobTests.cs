/*
 * Tests of RunJob for the job kinds other than updates, each against a fresh CTestInstall,
 * checking the CurrentStateTitle texts a job reports and the windows it opens. A job that shows a
 * window does not return until the window is dealt with, so HandleWindows starts a Windows Forms
 * timer before RunJob. That timer ticks from the thread's message loop, including a shown window's
 * own loop, and passes each newly opened form once to a callback that closes it or sets its
 * DialogResult.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObtaRen.Properties;
using Xunit;

namespace ObtaRen.Tests
{
    public class JobTests
    {
        [Fact]
        public void Undef_ReportsTheDefaultHandlerMessage()
        {
            using (CTestInstall install = new CTestInstall())
            {
                List<string> titles = new List<string>();

                // The Undef job is expected to report exactly one title, the default handler
                // message, and nothing else.
                install.CreateFeatures(titles).RunJob(EPromtWebJobType.EPWJT_Undef);

                Assert.Equal(new[] { Resources.DEF_ERROR_HANDLER_MESSAGE }, titles);
            }
        }

        [Fact]
        public void UpSell_ShowsTheWindowUntilItIsClosed()
        {
            using (CTestInstall install = new CTestInstall())
            {
                List<string> captions = new List<string>();
                object image = null;
                // The callback records the caption and the picture before closing the window, and
                // closing it is what lets RunJob return; Single() also requires the window to hold
                // exactly one PictureBox.
                using (HandleWindows(form =>
                {
                    captions.Add(form.Text);
                    image = form.Controls.OfType<PictureBox>().Single().Image;
                    form.Close();
                }))
                {
                    // Disposing the timer when the using block ends stops its ticks, so later
                    // tests get no stray callbacks.
                    install.CreateFeatures(new List<string>()).RunJob(EPromtWebJobType.EPWJT_UpSell);
                }

                Assert.Equal(new[] { Resources.UPSELL_CAPTION }, captions);
                Assert.NotNull(image);
            }
        }

        [Fact]
        public void ObtaRen_AnsweredNo_OpensNothing()
        {
            using (CTestInstall install = new CTestInstall())
            {
                List<string> titles = new List<string>();
                List<string> captions = new List<string>();
                CPromtWebFeatures features = install.CreateFeatures(titles);
                // ShowMessages with TrialState 1 is the case where the job first asks in a window;
                // answering No must leave titles empty, so no attempt to open the missing page
                // gets reported.
                features.ShowMessages = true;
                features.TrialState = 1;
                features.ObtaRenUrl = Path.Combine(install.Root, "no-such-page.html");
                using (HandleWindows(form =>
                {
                    captions.Add(form.Text);
                    form.DialogResult = DialogResult.No;
                }))
                {
                    features.RunJob(EPromtWebJobType.EPWJT_ObtaRen);
                }

                Assert.Equal(new[] { Resources.OBTAREN_CAPTION }, captions);
                Assert.Empty(titles);
            }
        }

        [Fact]
        public void ObtaRen_ReportsAPageThatCantBeOpened()
        {
            using (CTestInstall install = new CTestInstall())
            {
                List<string> titles = new List<string>();
                CPromtWebFeatures features = install.CreateFeatures(titles);
                // Without ShowMessages no question window is expected, and the page names a file
                // that does not exist, so the single title must be the launch error.
                features.ObtaRenUrl = Path.Combine(install.Root, "no-such-page.html");

                features.RunJob(EPromtWebJobType.EPWJT_ObtaRen);

                Assert.Equal(new[] { Resources.OBTAREN_BROWSER_LAUNCH_ERR }, titles);
            }
        }

        /// <summary>
        /// Hands each window that the job opens to onShown, from a timer started before the job.
        /// </summary>
        private static Timer HandleWindows(System.Action<Form> onShown)
        {
            // Forms already passed on are kept here, so a form still open on later ticks is not
            // handed to onShown a second time.
            List<Form> handled = new List<Form>();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // The open forms are copied with ToList before the callback runs, because closing
                // a form changes Application.OpenForms and would break the enumeration.
                foreach (Form form in Application.OpenForms.Cast<Form>().Except(handled).ToList())
                {
                    handled.Add(form);
                    onShown(form);
                }
            };
            timer.Start();
            return timer;
        }
    }
}
