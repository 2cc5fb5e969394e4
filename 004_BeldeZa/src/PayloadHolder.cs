using BeldeZa.Beacon;

/// <summary>
/// Holds a JWTPayload set once at construction, with no public setter.
/// </summary>
internal sealed class PayloadHolder
{
    private JWTPayload _payload;

    public PayloadHolder(JWTPayload payload)
    {
        SetPayload(payload);
    }

    public JWTPayload GetPayload()
    {
        return _payload;
    }

    private void SetPayload(JWTPayload payload)
    {
        _payload = payload;
    }
}
