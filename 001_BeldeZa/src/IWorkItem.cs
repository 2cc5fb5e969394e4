/// <summary>
/// A unit of work exposing one parameterless Execute call with no result.
/// </summary>
internal interface IWorkItem
{
    void Execute();
}
