/*
 * Stops the shared MainFormViewModel refresh timer for a using scope and restarts it on dispose,
 * but only if this instance was the one that stopped it.
 */
using System;

namespace ZooAdmin.ViewModels
{
  class PauseRefreshTimer : IDisposable
  {
    public PauseRefreshTimer()
    {
      if( MainFormViewModel.RefreshTimer != null &&
          MainFormViewModel.RefreshTimer.Started )
      {
        MainFormViewModel.RefreshTimer.Stop();
        // An instance created while the timer is already stopped leaves this false, so its dispose
        // won't restart the timer early.
        Paused = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public bool Paused { get; private set; }

    private bool m_disposed;

    protected virtual void Dispose(bool disposing)
    {
      // Repeated Dispose calls restart the timer at most once.
      if( m_disposed )
        return;
      if( disposing )
      {
        if( MainFormViewModel.RefreshTimer != null && Paused )
          MainFormViewModel.RefreshTimer.Start();
      }
      m_disposed = true;
    }
  }
}
