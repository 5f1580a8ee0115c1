/// <summary>
/// Field bag for one import; Product and Material start empty.
/// </summary>
internal sealed class ImportedSteelSpec {
    internal string Product = "", Material = "", Spec;
    internal string Category = "自动识别", Original, Source;
}
