/*
 * Contract for a startable, stoppable source that raises AppChanged with AppChangedEventArgs.
 */
using QuariTia.Core.Models;

namespace QuariTia.Core.Interfaces;

public interface IAppTracker
{
    event EventHandler<AppChangedEventArgs>? AppChanged;
    void Start();
    void Stop();
}
