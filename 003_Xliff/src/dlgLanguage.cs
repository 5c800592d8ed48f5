using System;
using System.IO;
using System.Windows.Forms;

namespace Xliff
{
    /// <summary>
    /// Asks which target language of an XLIFF file to load; OK and Cancel give the DialogResult.
    /// </summary>
    internal partial class dlgLanguage : Form
    {
        /// <summary>
        /// fileName is shown to the user, so that the question names the file it is about.
        /// </summary>
        public dlgLanguage(string fileName)
        {
            InitializeComponent();
            this.lblLanguage.Text = String.Format(this.lblLanguage.Text, Path.GetFileName(fileName));
        }

        /// <summary>
        /// The choices; the first one is selected.
        /// </summary>
        public string[] Languages
        {
            set
            {
                this.cboLanguage.Items.Clear();
                this.cboLanguage.Items.AddRange(value);
                if (value.Length > 0)
                {
                    this.cboLanguage.SelectedIndex = 0;
                }
            }
        }

        public string SelectedLanguage
        {
            get { return (string)this.cboLanguage.SelectedItem; }
        }
    }
}
