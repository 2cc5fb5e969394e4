/// <summary>
/// Plain holder for a user's sign-in data, including password and token. Nothing here validates,
/// copies or clears the values, so callers own the secrets' lifetime.
/// </summary>
public sealed class UserCredentials
{
    private string _username;
    private string _password;
    private string _domain;
    private string _email;
    private string _sid;
    private string _displayName;
    private string _token;

    public UserCredentials()
    {
    }

    public string GetUsername()
    {
        return _username;
    }

    public void SetUsername(string value)
    {
        _username = value;
    }

    public string GetPassword()
    {
        return _password;
    }

    public void SetPassword(string value)
    {
        _password = value;
    }

    public string GetDomain()
    {
        return _domain;
    }

    public void SetDomain(string value)
    {
        _domain = value;
    }

    public string GetEmail()
    {
        return _email;
    }

    public void SetEmail(string value)
    {
        _email = value;
    }

    public string GetSid()
    {
        return _sid;
    }

    public void SetSid(string value)
    {
        _sid = value;
    }

    public string GetDisplayName()
    {
        return _displayName;
    }

    public void SetDisplayName(string value)
    {
        _displayName = value;
    }

    public string GetToken()
    {
        return _token;
    }

    public void SetToken(string value)
    {
        _token = value;
    }
}
