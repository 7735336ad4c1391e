/*
 * Shows a fixed dialog whose whole client area is the upsell picture and blocks until the user
 * closes it. Clicking the picture tries to open UPSELL_URL in the browser.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using ObtaRen.Properties;

namespace ObtaRen
{
    /// <summary>
    /// Shows the upsell window modally; a click on its picture opens UPSELL_URL.
    /// </summary>
    internal class CUpSellHandler : IPromtFeatureHandler
    {
        public void Run()
        {
            using (Form form = new Form())
            {
                PictureBox picture = new PictureBox();
                picture.Image = Resources.IMG_UPSELL;
                picture.SizeMode = PictureBoxSizeMode.AutoSize;
                picture.Cursor = Cursors.Hand;
                picture.Click += delegate
                {
                    // A failure to start the browser is only logged; the user sees no message.
                    try
                    {
                        Process.Start(Resources.UPSELL_URL);
                    }
                    catch (Exception exp)
                    {
                        CPromtWebFeatures.Logging(exp);
                    }
                };

                form.Text = Resources.UPSELL_CAPTION;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Controls.Add(picture);
                form.ClientSize = picture.Size;
                // ShowDialog blocks until the window closes; the using block then disposes the
                // form along with the picture it contains.
                form.ShowDialog();
            }
        }
    }
}
