namespace ZalbeTra.Server.Core.Content;

/// <summary>
/// Атомарно сменяемый «текущий» <see cref="ExamCatalog"/> в рантайме. Одно присваивание
/// ссылки атомарно; volatile — чтобы присваивание было видимо между потоками без лока.
/// </summary>
public sealed class CatalogHolder
{
    private volatile ExamCatalog _current;

    public ExamCatalog Current
    {
        // Read once into a local, because two reads may return different catalogs after a swap.
        get => _current;
        set => _current = value;
    }
}
