/*
 * Defines four named states a view can be in.
 */
namespace ScrollZoomWindow
{
    /// <summary>
    /// ビューの状態
    /// </summary>
    public enum ViewState
    {
        /// <summary>
        /// Value 0, so the default of an uninitialized ViewState.
        /// </summary>
        Live,
        Wait,
        Error,
        None,
    }
}
