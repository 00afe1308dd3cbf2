namespace Rain
{
    /// <summary>
    /// A page that drops the data it loaded when the overlay window is hidden.
    /// </summary>
    public interface ILoadingData
    {
        void ClearData();
    }
}
