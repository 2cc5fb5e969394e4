/*
 * Declares an operation that can also answer a text query asynchronously.
 */
using System.Threading.Tasks;

public interface IAsyncLookup : IOperation
{
    Task<LookupResult> QueryAsync(string query);
}
