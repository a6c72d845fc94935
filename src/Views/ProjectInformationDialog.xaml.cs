/*
 * Edits a project's description and customer contact details in place. The constructor fills the
 * text boxes from the Project it is given. Save writes trimmed values straight back into that same
 * object before closing with a true result; Cancel changes nothing further.
 */
using System.Windows;
using System.Windows.Input;
using IxdeLor.Models;

namespace IxdeLor.Views
{
    public partial class ProjectInformationDialog : Window
    {
        private readonly Project _project;

        public ProjectInformationDialog(Project project)
        {
            InitializeComponent();
            _project = project;
            // Guarantees a customer object exists so the reads below and the writes in Save_Click
            // never hit null. It is attached to the project even if the dialog is cancelled.
            _project.Customer ??= new ProjectCustomer();

            TitleText.Text = "Project Information — " + project.Name;
            DescriptionBox.Text = project.Description;
            CustomerNameBox.Text = _project.Customer.Name;
            ContactBox.Text = _project.Customer.Contact;
            PhoneBox.Text = _project.Customer.Phone;
            EmailBox.Text = _project.Customer.Email;
            AddressBox.Text = _project.Customer.Address;

            Loaded += (_, _) => CustomerNameBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Writes go directly into the caller's Project instance, so there is nothing to copy
            // back afterwards.
            _project.Description = DescriptionBox.Text.Trim();
            _project.Customer.Name = CustomerNameBox.Text.Trim();
            _project.Customer.Contact = ContactBox.Text.Trim();
            _project.Customer.Phone = PhoneBox.Text.Trim();
            _project.Customer.Email = EmailBox.Text.Trim();
            _project.Customer.Address = AddressBox.Text.Trim();

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check before
            // dragging from the custom title bar.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
