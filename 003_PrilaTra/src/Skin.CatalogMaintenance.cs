namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Starts one maintenance pass from the timer or a manual request; Maintain itself refuses to
    /// overlap a running pass and logs its own failures.
    /// </summary>
    private void RunCatalogMaintenance() => _ = Maintain();
}
