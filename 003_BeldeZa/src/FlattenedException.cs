/// <summary>
/// Builds an exception message that starts with the caller's text and adds one line per exception
/// in the inner chain, giving each one's type name and message. ThrowWithDetails formats the
/// message through FormatMessage and throws, keeping the original exception as InnerException.
/// </summary>
internal sealed class FlattenedException : System.Exception {
    private FlattenedException(string message, System.Exception inner) : base(message, inner) {
    }
    public static void ThrowWithDetails(string message, System.Exception inner) {
        throw new FlattenedException(FormatMessage(message, inner), inner);
    }
    /// <summary>
    /// inner must not be null, because GetType is called on it before any check.
    /// </summary>
    public static string FormatMessage(string message, System.Exception inner) {
        System.Exception current, nested;
        System.Text.StringBuilder builder = new System.Text.StringBuilder(message);
        // Only an exact AggregateException is unrolled here, and its own line is left out. A
        // subclass fails this check and is walked as a plain chain.
        if (inner.GetType() != typeof(System.AggregateException)) {
            for (current = inner; current != null; current = current.InnerException) {
                string line = current.GetType().Name + StackGuard.GetString(500797328) + current.Message;
                builder.Append('\n').Append(line);
            }
        } else {
            foreach (System.Exception item in ((System.AggregateException)inner).InnerExceptions) {
                for (nested = item; nested != null; nested = nested.InnerException) {
                    string itemLine = nested.GetType().Name + StackGuard.GetString(500797328) + nested.Message;
                    builder.Append('\n').Append(itemLine);
                }
            }
        }
        return builder.ToString();
    }
}
