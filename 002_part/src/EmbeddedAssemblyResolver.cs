/*
 * Loads assemblies from resources embedded in the running assembly when the runtime cannot bind
 * them itself. RegisterAssemblyResolve attaches OnAssemblyResolve to the current AppDomain once.
 * For each request the handler first reuses an already loaded assembly with the same simple name
 * and culture. Failing that, it builds a display-name string and looks it up in the tables filled
 * by the static constructor, loading the matching resource bytes, plus symbols when the symbol
 * table also matches. A name whose embedded lookup fails is remembered under a lock, so later
 * requests for that exact name return null at once.
 */
using System;
using System.Reflection;
using System.Threading;

/// <summary>
/// Holds only static state; the two name tables are filled once in the static constructor and are
/// only read afterwards.
/// </summary>
internal static
class EmbeddedAssemblyResolver {
    /// <summary>
    /// Stays 0 until RegisterAssemblyResolve first runs, then 1.
    /// </summary>
    private static 
    int wasInitialized;
    /// <summary>
    /// Used as a set of request names, stored exactly as they arrive in ResolveEventArgs.Name and
    /// not normalized; every access goes through resolutionLock.
    /// </summary>
    private static 
    System.Collections.Generic.Dictionary<string, bool> resolvingFailed;
    private static 
    object resolutionLock;
    /// <summary>
    /// The attribute names in the keys are mostly lowercase while the culture values vary in case;
    /// lookups compare OrdinalIgnoreCase, so key casing does not affect matching.
    /// </summary>
    static EmbeddedAssemblyResolver() {
        EmbeddedAssemblyResolver.resolvingFailed = new System.Collections.Generic.Dictionary<string, bool>();
        EmbeddedAssemblyResolver.resolutionLock = new object();
        EmbeddedAssemblyResolver.assemblyCollection = new System.Collections.Generic.Dictionary<string, string>();
        EmbeddedAssemblyResolver.pdbCollection = new System.Collections.Generic.Dictionary<string, string>();
        // Entries for the same simple name differ by version or culture, so each mscorlib version
        // maps to its own resource.
        EmbeddedAssemblyResolver.assemblyCollection.Add("mscorlib, version=4.0.0.0, culture=neutral, publickey=b77a5c561934e089, processorarchitecture=msil", "AutomaticUpdater.m.bs(845881558)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("mscorlib, version=2.0.0.0, culture=neutral, publickey=b77a5c561934e089, processorarchitecture=msil", "AutomaticUpdater.m.bs(845881581)");
        // This mscorlib name also has an entry in the assembly table, so when it is loaded from
        // the tables its symbols are loaded with it.
        EmbeddedAssemblyResolver.pdbCollection.Add("mscorlib, version=2.0.0.0, culture=neutral, publickey=b77a5c561934e089, processorarchitecture=msil", "AutomaticUpdater.m.bs(845881582)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("MemoryDebugPatcher, version=1.0.0.0, culture=neutral, publickey=null", "AutomaticUpdater.m.bs(845881413)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System, version=2.0.0.0, culture=neutral, publickey=b77a5c561934e089, processorarchitecture=msil", "AutomaticUpdater.m.bs(845881368)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Core, version=3.5.0.0, culture=neutral, publickey=b77a5c561934e089, processorarchitecture=MSIL", "AutomaticUpdater.m.bs(845881799)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Drawing, version=2.0.0.0, culture=neutral, publickey=b03f5f7f11d50a3a, processorarchitecture=msil", "AutomaticUpdater.m.bs(845881780)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms, version=2.0.0.0, culture=neutral, publickey=b77a5c561934e089, processorarchitecture=msil", "AutomaticUpdater.m.bs(845881727)");
        // Satellite assemblies are keyed per culture; a request for a culture not listed here
        // finds no entry.
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=zh-tw, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845881636)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=sv, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845882085)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=ru, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845881968)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=pt-br, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845881907)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=it, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845882342)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=ca, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845882231)");
        EmbeddedAssemblyResolver.assemblyCollection.Add("System.Windows.Forms.resources, version=2.0.0.0, culture=de, publickey=b77a5c561934e089", "AutomaticUpdater.m.bs(845882158)");
    }
    public static 
    void RegisterAssemblyResolve() {
        // Exchange returns the previous value, so of any number of concurrent callers only the
        // first sees 0 and attaches the handler.
        if (Interlocked.Exchange(ref wasInitialized, 1) == 1) {
            return;
        }
        AppDomain currentDomain = AppDomain.CurrentDomain;
        // The runtime raises this event only for names it failed to bind, so normal probing still
        // comes first.
        currentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
    }
    public static 
    Assembly OnAssemblyResolve(object sender, ResolveEventArgs args) {
        // The lock covers only the dictionary access; the slower loading steps below run outside
        // it.
        lock (resolutionLock) {
            if (resolvingFailed.ContainsKey(args.Name))
                return null;
        }
        Assembly assembly;
        AssemblyName assemblyName = new AssemblyName(args.Name);
        assembly = AppDomainResolveAssemblyName(assemblyName);
        if (assembly != null)
            return assembly;
        assembly = ResolveFile(assemblyCollection, pdbCollection, assemblyName);
        if (assembly == null) {
            lock (resolutionLock) {
                // Recorded before the retargetable fallback, so even when Assembly.Load succeeds
                // there, later requests for the same name get null from the check above.
                resolvingFailed[args.Name] = true;
            }
            if ((assemblyName.Flags & AssemblyNameFlags.Retargetable) != 0) {
                // Retargetable names are passed back to the runtime's own loader; any exception it
                // throws leaves this handler.
                assembly = Assembly.Load(assemblyName);
            }
        }
        return assembly;
    }
    static 
    string CultureToString(System.Globalization.CultureInfo culture) {
        // A null culture maps to the same empty string as the invariant culture, so a name without
        // culture matches a culture-neutral assembly.
        if (culture == null) {
            return string.Empty;
        }
        return culture.Name;
    }
    static 
    Assembly AppDomainResolveAssemblyName(AssemblyName assemblyName) {
        AssemblyName existingName;
        AppDomain currentDomain = AppDomain.CurrentDomain;
        Assembly[] appDomainAssemblies = currentDomain.GetAssemblies();
        foreach (var assembly in appDomainAssemblies) {
            existingName = assembly.GetName();
            if (string.Equals(existingName.Name, assemblyName.Name, System.StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(existingName.CultureInfo), CultureToString(assemblyName.CultureInfo), System.StringComparison.InvariantCultureIgnoreCase))
                return assembly;
        }
        return null;
    }
    static 
    void Copy(System.IO.Stream source, System.IO.Stream destination) {
        byte[] buffer = new byte[81920];
        int read;
        // Read returns 0 only at end of stream, so chunks of up to the buffer size are copied
        // until then.
        while ((read = source.Read(buffer, 0, buffer.Length)) != 0) {
            destination.Write(buffer, 0, read);
        }
    }
    static 
    System.IO.Stream GetResourceStream(string source) {
        var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Only resource names ending in ".pdb" are treated as deflate-compressed; they are
        // inflated into memory and rewound to position 0 so the reader starts at the first byte.
        if (source.EndsWith(".pdb")) {
            using (System.IO.Stream compressedStream = executingAssembly.GetManifestResourceStream(source))
            using (System.IO.Compression.DeflateStream stream = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionMode.Decompress)) {
                System.IO.MemoryStream destination = new System.IO.MemoryStream();
                Copy(stream, destination);
                destination.Position = 0;
                return destination;
            }
        }
        // Other names return the raw resource stream, or null when no resource has that name; the
        // caller disposes it.
        return executingAssembly.GetManifestResourceStream(source);
    }
    static 
    System.IO.Stream ResolveFile(System.Collections.Generic.Dictionary<string, string> embeddedCollection, string resourceName) {
        foreach (var entry in embeddedCollection) {
            // A name in the table may go on with a processor architecture, which a request leaves out.
            if (string.Equals(entry.Key, resourceName, StringComparison.OrdinalIgnoreCase) || entry.Key.StartsWith(resourceName + ",", StringComparison.OrdinalIgnoreCase)) {
                return GetResourceStream(entry.Value);
            }
        }
        return null;
    }
    static 
    byte[] ReadStream(System.IO.Stream input) {
        // The buffer is sized from input.Length, so the stream has to report its length; the bytes
        // are then taken in one Read call.
        byte[] result = new byte[input.Length];
        input.Read(result, 0, result.Length);
        return result;
    }
    static 
    Assembly ResolveFile(System.Collections.Generic.Dictionary<string, string> embeddedCollection, System.Collections.Generic.Dictionary<string, string> pdbCollection, AssemblyName assemblyName) {
        // The table is keyed by display name: name, version, culture and public key token.
        string culture = "neutral";
        // A null or invariant culture becomes "neutral" to match the key format.
        if (assemblyName.CultureInfo != null && !string.IsNullOrEmpty(assemblyName.CultureInfo.Name)) {
            culture = assemblyName.CultureInfo.Name;
        }
        // A missing token becomes "null". Otherwise the bytes are written as uppercase hex without
        // dashes, so {0xB7, 0x7A} gives "B77A", which still matches the lowercase keys because
        // lookups ignore case. A null Version formats as empty, giving "version=," and no match.
        byte[] token = assemblyName.GetPublicKeyToken();
        string name = string.Format("{0}, version={1}, culture={2}, publickey={3}", assemblyName.Name, assemblyName.Version, culture,
            token == null || token.Length == 0 ? "null" : BitConverter.ToString(token).Replace("-", string.Empty));
        byte[] value;
        using (System.IO.Stream stream = ResolveFile(embeddedCollection, name)) {
            if (stream == null) {
                // No entry means null, which OnAssemblyResolve records as a failed name.
                return null;
            }
            value = ReadStream(stream);
        }
        // Symbols are optional; without a matching symbol entry only the assembly bytes are
        // loaded.
        using (System.IO.Stream pdbStream = ResolveFile(pdbCollection, name)) {
            if (pdbStream != null) {
                var pdbValue = ReadStream(pdbStream);
                return Assembly.Load(value, pdbValue);
            }
            return Assembly.Load(value);
        }
    }
    /// <summary>
    /// Both tables map display names to manifest resource names and are assigned in the static
    /// constructor.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> assemblyCollection;
    private static System.Collections.Generic.Dictionary<string, string> pdbCollection;
}
