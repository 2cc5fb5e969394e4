/*
 * Shows a read-only denial notice: the constructor writes a headline naming the file, then one
 * labeled row per property, with bold labels and regular values. The OK button closes the dialog
 * with an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


public sealed partial class AboutDialog : Form
{
    /// <summary>
    /// Used as the line separator after the headline and before each property row.
    /// </summary>
    private string defaultText = "\n";
    private Font regular;
    private Font bold;


    public AboutDialog()
    {
        InitializeComponent();
    }


    public AboutDialog(string file, string eventId)
    {
        InitializeComponent();
        // The fonts must be captured before showProperty runs, because showProperty assigns bold
        // and regular as selection fonts.
        _determineFonts();

        string basePart = System.IO.Path.GetFileName(file);
        richTextBox1.AppendText("Your application '" + basePart + "' was denied.");
        richTextBox1.AppendText(defaultText);

        showProperty("Application Path", file);
        showProperty("Event ID", eventId);
    }


    /// <summary>
    /// Each row starts with a newline, so the text reads as the headline, a blank line, then rows
    /// such as Event ID: 42; a null value prints as an empty string after the colon.
    /// </summary>
    private void showProperty(string label, string value)
    {
        richTextBox1.AppendText(defaultText);
        richTextBox1.SelectionFont = bold;
        richTextBox1.AppendText(label);
        richTextBox1.AppendText(": ");
        richTextBox1.SelectionFont = regular;
        richTextBox1.AppendText(value is null ? String.Empty : value);
    }


    private void OnButtonClicked(object sender, EventArgs e)
    {
        this.DialogResult = DialogResult.OK;
    }


    /// <summary>
    /// Takes the box's current selection font as regular and derives bold from it, only on the
    /// first call.
    /// </summary>
    private void _determineFonts()
    {
        if (regular is null)
        {
            regular = richTextBox1.SelectionFont;
            bold = new Font(regular, FontStyle.Bold);
        }
    }
}
