using System;

namespace QualeRel.BToE.View
{
    /// <summary>
    /// What BToEClient shows the service state on (the tray icon and menu).
    /// </summary>
    public interface IView : IDisposable
    {
        void SetState(GuiStatus state);
    }
}
