namespace Zenrelix.Ui;

/// <summary>
/// Holds nothing; Execute is empty and does no work.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
