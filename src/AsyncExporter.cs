public sealed class AsyncExporter {
    private readonly IConnectionProbe _probe;
    private readonly ExportContext _context;

    public AsyncExporter(IConnectionProbe probe, ExportContext context) {
        _probe = probe;
        _context = context;
    }
}
