namespace IxroVio;

/// <summary>Implemented by a view model whose data can be reloaded without rebuilding its view.</summary>
public interface IRefreshable
{
    /// <summary>Reloads the view's data.</summary>
    void Refresh();
}
