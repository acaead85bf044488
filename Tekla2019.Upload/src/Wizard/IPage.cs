using System;

namespace Tekla2019.Upload.Wizard
{
    public delegate void VoidEventHandler();

    /// <summary>
    /// One wizard step. ReadyChanged tells the host that NextEnabled may have changed.
    /// </summary>
    public interface IPage
    {
        string Title { get; }
        bool NextEnabled { get; }
        bool SkipPage { get; }
        event VoidEventHandler CommitComplete;
        event EventHandler ReadyChanged;
        void Activate();
        void Commit();
        void Back();
    }
}
