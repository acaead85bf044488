using System.Windows;

namespace Tekla2019.Upload.Wizard.Views
{
    public partial class ResultDetails : Window
    {
        public ResultDetails()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return DetailsText.Text; }
            set { DetailsText.Text = value; }
        }

        public bool MailToVisible
        {
            get { return MailTo.Visibility == Visibility.Visible; }
            // Collapsed rather than Hidden, so the mail-to link takes no layout space when it is
            // turned off.
            set { MailTo.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
    }
}
