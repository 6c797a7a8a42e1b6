using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>What every persistence provider has in common.</summary>
public interface IStore
{
    Task<IUnitOfWork> BeginReadAsync(Scope scope, CancellationToken ct = default);

    /// <summary>
    /// Opens a unit of work that can write, unlike BeginReadAsync.
    /// </summary>
    Task<IUnitOfWork> BeginAsync(Scope scope, CancellationToken ct = default);
}
