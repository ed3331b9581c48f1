/*
 * Dialog asking one question with a prefilled answer; OK sets DialogResult to true, which closes
 * it, and Answer then reads the edited text.
 */
using System.Windows;

namespace MFRConfig
{
    public partial class Popup : Window
    {
        public Popup(string question, string defaultAnswer)
        {
            InitializeComponent();
            this.question.Text = question;
            answer.Text = defaultAnswer;
        }

        public string Answer { get { return answer.Text; } }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
