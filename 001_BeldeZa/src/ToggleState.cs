/// <summary>
/// Holds an enabled flag and a label text through plain get/set pairs with no validation; these are
/// false and null until set.
/// </summary>
public sealed class ToggleState
{
    private bool enabled;
    private string labelText;

    public ToggleState()
    {
    }
    public bool GetEnabled()
    {
        return enabled;
    }
    public void SetEnabled(bool value)
    {
        this.enabled = value;

    }
    public string GetLabelText()
    {
        return labelText;

    }
    public void SetLabelText(string value)
    {
        this.labelText = value;
    }
}
