namespace IxroVio;

/// <summary>Implemented by a screen whose data can be reloaded without rebuilding it.</summary>
public interface IRefreshable
{
    /// <summary>Reloads the view's data.</summary>
    void Refresh();
}
