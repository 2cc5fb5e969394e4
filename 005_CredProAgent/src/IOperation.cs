/// <summary>
/// Contract for an operation that can be executed and then reset.
/// </summary>
public interface IOperation
{
    void Execute();
    void Reset();
}
