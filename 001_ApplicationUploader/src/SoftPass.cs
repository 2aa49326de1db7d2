using System;
using System.Windows.Forms;
using Communication;

namespace ApplicationUploader
{
    /// <summary>
    /// Asks for the password when the controller refuses the upload mode. The text box masks what is
    /// typed unless the site setting ShowPassSigns is on.
    /// </summary>
    public partial class SoftPass : Form
    {
        public SoftPass()
        {
            InitializeComponent();

            if (Configuration.Current.ShowPassSigns)
            {
                textBoxPassword.PasswordChar = '\0';
            }
        }

        public string GetPassword()
        {
            return textBoxPassword.Text;
        }
    }
}
