/// <summary>
/// Stores a key store and export context, both supplied at construction.
/// </summary>
public sealed class AsyncExporter {
    private readonly IKeyStore _probe;
    private readonly ExportContext _context;

    public AsyncExporter(IKeyStore probe, ExportContext context) {
        _probe = probe;
        _context = context;
    }
}
