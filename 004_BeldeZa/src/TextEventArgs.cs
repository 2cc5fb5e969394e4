using System;

/// <summary>
/// Event data with a single text value, null until SetText is called.
/// </summary>
public sealed class TextEventArgs : EventArgs
{
    private string _text;

    public string GetText()
    {
        return _text;
    }

    public void SetText(string text)
    {
        _text = text;
    }
}
