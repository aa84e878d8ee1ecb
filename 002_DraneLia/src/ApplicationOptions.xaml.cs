/*
 * Dialog that edits e-mail notification and file logging options held in an XmlItem configuration.
 * When its panel loads, each option path is bound to a control through UISetGet, and the dependent
 * controls are enabled or disabled to match the two checkboxes. OnSave checks that each enabled
 * feature has its required fields, writes a fixed sender name, calls usg.Save and closes with a
 * true DialogResult.
 */
namespace DraneLia
{
    using Microsoft.Win32;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;

    public partial class ApplicationOptions : Window
    {
        XmlItem cfg;
        UISetGet usg;

        public ApplicationOptions(XmlItem cfg_)
        {
            // Only the configuration is kept here; the UISetGet binding is built later in
            // StackPanel_Loaded, so OnSave depends on that event having fired.
            cfg = cfg_;
            InitializeComponent();
        }
        private void StackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            usg = new UISetGet(cfg);
            // Each Add links an option path to a control; the third argument, where given, is
            // passed to UISetGet along with that pair.
            usg.Add("options/global/emailonerror",  emailonerror,   0);
            usg.Add("options/global/notifyemail",   notifyemail);
            usg.Add("options/global/fromemail",     fromemail,      "support@vendor.example");
            usg.Add("options/global/smtpserver",    smtpserver);
            usg.Add("options/global/smtpserverport",smtpserverport, 25);
            usg.Add("options/global/smtpusername",  smtpusername);
            usg.Add("options/global/smtppassword",  smtppassword);
            usg.Add("options/global/usessl",        usessl, 0);

            usg.Add("options/log/logenable",        logenable,    0);
            usg.Add("options/log/logfolder",        logfolder,      "");
            usg.Add("options/log/logprefix",        logprefix,      "folderbot_");
            usg.Add("options/log/logextension",     logextension,   "log");
            // The handlers are called directly with null arguments, which they do not use, so the
            // controls start enabled or disabled to match the loaded checkbox values.
            emailonerror_Changed(null, null);
            logenable_Changed(null, null);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Each check trims whitespace, so a field holding only spaces counts as empty, and the
            // dialog stays open after the message.
            if(logenable.IsChecked == true && logfolder.Text.Trim() == "" )
            {
                System.Windows.MessageBox.Show("Please select log file folder or disable logging to files!");
                return;
            }
            if(emailonerror.IsChecked == true && (
                notifyemail.Text.Trim() == "" ||
                smtpserver.Text.Trim() == "" ||
                smtpserverport.Text.Trim() == "")
            )
            {
                System.Windows.MessageBox.Show("Please enter e-mail address, smtp server and port or disable e-mail notifications!");
                return;
            }
            // This sender name is written on every save and is not tied to any control.
            cfg.SetOption("options/global/fromname", "Calrara A/XE Batch Application", "text");
            usg.Save();
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller; the early returns above leave it unset.
            this.DialogResult = true;
        }

        private void logfolderSelect_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.RootFolder = Environment.SpecialFolder.MyComputer;
		    DialogResult result = dlg.ShowDialog();
		    // Only OK updates the text box; cancelling keeps the current folder.
		    if( result == System.Windows.Forms.DialogResult.OK ){
                logfolder.Text = dlg.SelectedPath;
            }
        }

        private void logenable_Changed(object sender, RoutedEventArgs e)
        {
            // The chained assignment gives every control the same value; IsChecked is a nullable
            // bool, so an indeterminate state counts as unchecked.
            logfolder.IsEnabled =
            logfolder_txt.IsEnabled =
            logprefix.IsEnabled =
            logprefix_txt.IsEnabled =
            logextension.IsEnabled =
            logextension_txt.IsEnabled = 
            logfolderSelect.IsEnabled =
            logenable.IsChecked == true;
        }

        private void emailonerror_Changed(object sender, RoutedEventArgs e)
        {
            notifyemail.IsEnabled =
            notifyemail_txt.IsEnabled =
            fromemail.IsEnabled =
            fromemail_txt.IsEnabled =
            smtpserver.IsEnabled =
            smtpserver_txt.IsEnabled =
            smtpserverport.IsEnabled =
            smtpserverport_txt.IsEnabled =
            usessl.IsEnabled =
            smtpusername.IsEnabled =
            smtpusername_txt.IsEnabled =
            smtppassword.IsEnabled =
            smtppassword_txt.IsEnabled =
                emailonerror.IsChecked == true;
        }
    }
}
